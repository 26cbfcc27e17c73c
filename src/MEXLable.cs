/*
 * A Label subclass that restyles itself to act as static text, a push button, a toggle check or a
 * radio item, depending on State. Mouse and click overrides update the hover, pressed and checked
 * flags. Every change goes through RefreshState, which calls the painter for the current mode to
 * set BackColor, ForeColor, TextAlign and, for radios, the border, and then invalidates. Check and
 * Radio clicks raise OnChecked, while Button clicks are passed to the base so ordinary Click
 * handlers run.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoUpdate
{
    public class MEXLable : Label
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Fixed colors used by Check, Radio and Static modes; SetBKAndSelColor does not change
        /// them.
        /// </summary>
        private Color MEX_BACKGROUND = Color.FromArgb(255, 47, 137, 252);
        private Color MEX_SELECTED = Color.FromArgb(255, 79, 176, 247);

        /// <summary>
        /// Button-mode colors for hover, idle and pressed; only RefreshButtonState reads them.
        /// </summary>
        protected Color m_MouseInColor = Color.FromArgb(255, 79, 176, 247);
        protected Color m_BackColor = Color.FromArgb(255, 47, 137, 252);
        protected Color m_SelectColor = Color.FromArgb(255, 79, 176, 247); 

        /// <summary>
        /// Selects both the behavior and the look; setting it through State repaints immediately.
        /// </summary>
        protected MEXLABEL_STATE m_State = MEXLABEL_STATE.Static;

        protected bool m_Checked = false;

        /// <summary>
        /// Starts as a static label with a blue background, white text and no autosize;
        /// OnCreateControl then applies the style for the current State.
        /// </summary>
        public MEXLable()
            : base()
        {
            m_State = MEXLABEL_STATE.Static;
            InitializeComponent();

            this.BackColor = MEX_BACKGROUND;
            this.BorderStyle = BorderStyle.None;
            this.TextAlign = ContentAlignment.MiddleLeft;
            this.ForeColor = Color.White;
            this.Margin = new Padding(5, 2, 5, 2);
            this.AutoSize = false;
        }

        protected override void OnCreateControl()
        {
            RefreshState();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            RefreshState();
        }

        /// <summary>
        /// Changes only the button-mode idle and pressed colors, not the hover color, and does not
        /// repaint; the new colors show at the next state change.
        /// </summary>
        public void SetBKAndSelColor(Color bk, Color sel)
        {
            m_BackColor = bk;
            m_SelectColor = sel;
        }

        protected bool m_IsMouseDown = false;
        protected bool m_IsMouseIn = false;

        /// <summary>
        /// Setting this is the only way to clear a Radio label, since clicks and mouse-down only
        /// set it true.
        /// </summary>
        public bool Checked
        {
            get { return m_Checked; }
            set
            {
                m_Checked = value;
                RefreshState();
            }
        }

        public MEXLABEL_STATE State
        {
            get { return m_State; }
            set
            {
                m_State = value;
                RefreshState();
            }
        }

        protected event fnOnChecked m_OnChecked;

        public event fnOnChecked OnChecked
        {
            add { m_OnChecked += value; }
            remove { m_OnChecked -= value; }
        }

        private void FireOnChecked(object sender, EventArgs e)
        {
            if(null != m_OnChecked)
            {
                m_OnChecked(sender, e);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            m_IsMouseDown = true;
            // Capturing the mouse lets OnMouseUp run even when the button is released outside the
            // label.
            this.Capture = true;

            // A Radio label looks checked as soon as the mouse goes down, before the click
            // arrives.
            if (m_State == MEXLABEL_STATE.Radio)
            {
                m_Checked = true;
            }

            RefreshState();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (this.Capture && m_IsMouseDown)
            {
                m_IsMouseDown = false;
                this.Capture = false;
                RefreshState();
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            m_IsMouseIn = true;
            RefreshState();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            m_IsMouseIn = false;
            RefreshState();
        }

        /// <summary>
        /// Disabled labels and labels with TabIndex 99 ignore clicks. Check toggles and Radio sets
        /// the checked flag, and both raise OnChecked with null EventArgs. Only Button passes the
        /// click to the base, so Click handlers run in that mode alone; Static only repaints.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (!this.Enabled)
            {
                return;
            }

            if (this.TabIndex == 99)
            {
                return;
            }

            switch (m_State)
            {
                case MEXLABEL_STATE.Check:
                    {
                        m_Checked = !m_Checked;
                        FireOnChecked(this, null);
                    }
                    break;
                case MEXLABEL_STATE.Button:
                    {
                        base.OnClick(e);
                    }
                    break;
                case MEXLABEL_STATE.Radio:
                    {
                        m_Checked = true;
                        FireOnChecked(this, null);
                    }
                    break;
            }

            RefreshState();
        }

        /// <summary>
        /// Calls the painter for the current mode and always invalidates, so every state change
        /// above is repainted.
        /// </summary>
        private void RefreshState()
        {
            switch (m_State)
            {
                case MEXLABEL_STATE.Button:
                    RefreshButtonState();
                    break;
                case MEXLABEL_STATE.Check:
                    RefreshCheckState();
                    break;
                case MEXLABEL_STATE.Radio:
                    RefreshRadioState();
                    break;
                case MEXLABEL_STATE.Static:
                    RefreshStaticState();
                    break;
            }
            this.Invalidate();
        }

        /// <summary>
        /// Pressing while hovering shows the select color, hovering alone shows the mouse-in color,
        /// and otherwise the back color is used; disabled buttons use system grays.
        /// </summary>
        private void RefreshButtonState()
        {
            this.TextAlign = ContentAlignment.MiddleCenter;

            if (this.Enabled)
            {
                this.ForeColor = Color.White;
                if (m_IsMouseIn)
                {
                    if (m_IsMouseDown)
                    {
                        this.BackColor = m_SelectColor;
                    }
                    else
                    {
                        this.BackColor = m_MouseInColor;
                    }
                    return;
                }
                this.BackColor = m_BackColor;
            }
            else
            {
                this.BackColor = SystemColors.ControlLight;
                this.ForeColor = SystemColors.InactiveCaptionText;
            }
        }

        private void RefreshCheckState()
        {
            // A TabIndex of 99 leaves the colors as they are, in line with OnClick, which ignores
            // clicks on such labels.
            if(TabIndex == 99)
            {
                return;
            }

            // Disabled check labels keep their last colors.
            if (this.Enabled)
            {
                if (this.Checked)
                {
                    this.ForeColor = Color.White;
                    this.TextAlign = ContentAlignment.MiddleCenter;
                    if (m_IsMouseIn)
                        this.BackColor = MEX_SELECTED;
                    else
                        this.BackColor = MEX_BACKGROUND;
                }
                else
                {
                    if (m_IsMouseIn)
                    {
                        this.BackColor = MEX_SELECTED;
                        this.ForeColor = Color.White;
                        this.TextAlign = ContentAlignment.MiddleLeft;
                    }
                    else
                    {
                        this.BackColor = Color.Transparent;
                        this.ForeColor = SystemColors.ControlText;
                        this.TextAlign = ContentAlignment.MiddleLeft;
                    }
                }
            }
        }

        /// <summary>
        /// A checked radio shows the hover color only when hovered and not pressed, so pressing
        /// returns it to the base blue. Disabled radios get only the border and centered text.
        /// </summary>
        private void RefreshRadioState()
        {
            this.BorderStyle = BorderStyle.FixedSingle;
            this.TextAlign = ContentAlignment.MiddleCenter;

            if (this.Enabled)
            {
                if (m_Checked)
                {
                    this.ForeColor = Color.White;
                    if (!m_IsMouseDown && m_IsMouseIn)
                    {
                        this.BackColor = MEX_SELECTED;
                    }
                    else
                    {
                        this.BackColor = MEX_BACKGROUND;
                    }
                }
                else
                {
                    this.ForeColor = SystemColors.ControlText;
                    if (m_IsMouseIn)
                    {
                        this.BackColor = MEX_SELECTED;
                    }
                    else
                    {
                        this.BackColor = Color.White;
                    }
                }
            }
        }

        /// <summary>
        /// Static mode ignores mouse and checked state entirely.
        /// </summary>
        private void RefreshStaticState()
        {
            this.BackColor = MEX_BACKGROUND;
            this.ForeColor = Color.White;
            this.TextAlign = ContentAlignment.MiddleLeft;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Private Method

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

        }

        #endregion
    }
}
