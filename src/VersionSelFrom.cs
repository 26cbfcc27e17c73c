/*
 * Shows a modal dialog that asks, for each CAD that offers several add-on versions, which one to
 * install. ShowSelectVersionDialog adds one label-and-combo row per CAD to pnlCAD and grows the
 * form to fit. Each combo's SelectedIndexChanged handler looks up the chosen add-on item and
 * passes it through m_OnCADSelected into m_SelectedItems. After the dialog closes, SelectedItems
 * reads those picks back in the order the CADs were given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AutoUpdate
{
    /// <summary>
    /// Asks which add-on version to install for each CAD that offers several. Each CAD gets one
    /// row in pnlCAD, and the first item of each row is picked until the user picks another.
    /// </summary>
    public class VersionSelFrom : Form
    {
        /// <summary>
        /// Each row is this many pixels tall. The label sits 3 and the combo 4 pixels below the
        /// row's top, and the form grows by this much per CAD.
        /// </summary>
        private const int ROW_HEIGHT = 36;

        private System.ComponentModel.IContainer components = null;
        private Label lbMessage;
        private Panel pnlCAD;
        private Button btOK;
        private Button btCancel;

        /// <summary>
        /// Every selection goes through this delegate, which the constructor binds to
        /// OnCADSelected.
        /// </summary>
        private fnOnCADSelected m_OnCADSelected = null;
        /// <summary>
        /// Keeps the caller's CAD order, so SelectedItems can return the picks in that order.
        /// </summary>
        private List<string> m_CADs = new List<string>();
        /// <summary>
        /// Keyed by CAD name; a later selection overwrites the earlier one, so one entry per CAD is
        /// kept.
        /// </summary>
        private Dictionary<string, Config.CADAddon.CADAddonItem> m_SelectedItems = new Dictionary<string, Config.CADAddon.CADAddonItem>();
        // The add-on items of each combo, in the order of its entries.
        private Dictionary<ComboBox, List<Config.CADAddon.CADAddonItem>> m_ComboItems = new Dictionary<ComboBox, List<Config.CADAddon.CADAddonItem>>();

        #region InitializeComponent
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the dialog for zero rows: the panel at y 55 is 0 high and the buttons sit at y
        /// 63. ShowSelectVersionDialog shifts the buttons down and replaces every text with a
        /// localised one.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbMessage = new System.Windows.Forms.Label();
            this.pnlCAD = new System.Windows.Forms.Panel();
            this.btOK = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbMessage
            // 
            this.lbMessage.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbMessage.Location = new System.Drawing.Point(12, 9);
            this.lbMessage.Name = "lbMessage";
            this.lbMessage.Size = new System.Drawing.Size(376, 40);
            this.lbMessage.TabIndex = 0;
            this.lbMessage.Text = "请选择要安装的版本";
            this.lbMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlCAD
            // 
            this.pnlCAD.Location = new System.Drawing.Point(12, 55);
            this.pnlCAD.Name = "pnlCAD";
            this.pnlCAD.Size = new System.Drawing.Size(376, 0);
            this.pnlCAD.TabIndex = 1;
            // 
            // btOK
            // 
            this.btOK.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.btOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btOK.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btOK.ForeColor = System.Drawing.Color.White;
            this.btOK.Location = new System.Drawing.Point(182, 63);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(100, 32);
            this.btOK.TabIndex = 2;
            this.btOK.Text = "确定";
            this.btOK.UseVisualStyleBackColor = false;
            // 
            // btCancel
            // 
            this.btCancel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(47)))), ((int)(((byte)(137)))), ((int)(((byte)(252)))));
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btCancel.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btCancel.ForeColor = System.Drawing.Color.White;
            this.btCancel.Location = new System.Drawing.Point(288, 63);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(100, 32);
            this.btCancel.TabIndex = 3;
            this.btCancel.Text = "取消";
            this.btCancel.UseVisualStyleBackColor = false;
            // 
            // VersionSelFrom
            // 
            this.AcceptButton = this.btOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(400, 107);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.pnlCAD);
            this.Controls.Add(this.lbMessage);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VersionSelFrom";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "选择版本";
            this.ResumeLayout(false);

        }
        #endregion

        public VersionSelFrom()
        {
            InitializeComponent();

            // Bound here, before any row exists, because AddCADRow's initial selection already
            // calls through this delegate.
            m_OnCADSelected = new fnOnCADSelected(OnCADSelected);
        }

        /// <summary>
        /// The picked item of each CAD, in the order the CADs were passed to
        /// ShowSelectVersionDialog.
        /// </summary>
        public List<Config.CADAddon.CADAddonItem> SelectedItems
        {
            get
            {
                // Builds a new list on each read; a CAD with no entry in m_SelectedItems makes the
                // indexer throw KeyNotFoundException.
                List<Config.CADAddon.CADAddonItem> items = new List<Config.CADAddon.CADAddonItem>();
                foreach (string cad in m_CADs)
                {
                    items.Add(m_SelectedItems[cad]);
                }
                return items;
            }
        }

        public DialogResult ShowSelectVersionDialog(List<string> cads)
        {
            this.Text               = Language.Instance.GetLanguage("VS_TITLE", Program.CurrentLanguage);
            this.lbMessage.Text     = Language.Instance.GetLanguage("VS_MESSAGE", Program.CurrentLanguage);
            this.btOK.Text          = Language.Instance.GetLanguage("VS_OK", Program.CurrentLanguage);
            this.btCancel.Text      = Language.Instance.GetLanguage("VS_CANCEL", Program.CurrentLanguage);

            // Each call appends to m_CADs and adds rows, so a second call on the same form would
            // grow it again.
            m_CADs.AddRange(cads);
            for (int nIndex = 0; nIndex < cads.Count; nIndex++)
            {
                AddCADRow(cads[nIndex], nIndex);
            }

            // Grow the panel and the form by the rows, and move the buttons below them.
            int height = cads.Count * ROW_HEIGHT;
            // For example, 3 CADs give 108: the panel goes from 0 to 108 high, the buttons from y
            // 63 to 171, and the client area from 107 to 215.
            this.pnlCAD.Height += height;
            this.btOK.Top += height;
            this.btCancel.Top += height;
            this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height + height);

            return ShowDialog();
        }

        private void AddCADRow(string cad, int row)
        {
            // The same list fills the combo and is stored in m_ComboItems, so combo index i always
            // maps to items[i].
            List<Config.CADAddon.CADAddonItem> items = new List<Config.CADAddon.CADAddonItem>(Config.Instance.CADAddonList[cad].Items.Values);

            Label lbCAD = new Label();
            lbCAD.Location = new Point(0, row * ROW_HEIGHT + 3);
            lbCAD.Name = string.Format("lbCAD{0}", row);
            lbCAD.Size = new Size(120, 28);
            lbCAD.Text = cad;
            lbCAD.TextAlign = ContentAlignment.MiddleLeft;

            ComboBox cbCAD = new ComboBox();
            cbCAD.DropDownStyle = ComboBoxStyle.DropDownList;
            cbCAD.Location = new Point(126, row * ROW_HEIGHT + 4);
            cbCAD.Name = string.Format("cbCAD{0}", row);
            cbCAD.Size = new Size(250, 25);
            // Rows are added top to bottom, so tabbing follows the order of the rows.
            cbCAD.TabIndex = row;
            // The CAD name travels in Tag so the shared handler knows which CAD changed.
            cbCAD.Tag = cad;
            foreach (Config.CADAddon.CADAddonItem item in items)
            {
                cbCAD.Items.Add(string.Format("{0} {1}", item.Name, item.Version));
            }
            // Registered before the handler is attached and before SelectedIndex is set, because
            // the first selection event looks up this list.
            m_ComboItems.Add(cbCAD, items);
            cbCAD.SelectedIndexChanged += new EventHandler(cbCAD_SelectedIndexChanged);

            this.pnlCAD.Controls.Add(lbCAD);
            this.pnlCAD.Controls.Add(cbCAD);

            // Selecting here raises SelectedIndexChanged, so the first item counts as picked.
            cbCAD.SelectedIndex = 0;
        }

        private void cbCAD_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cbCAD = sender as ComboBox;
            // SelectedIndex indexes the item list that AddCADRow stored for this combo.
            m_OnCADSelected((string)cbCAD.Tag, m_ComboItems[cbCAD][cbCAD.SelectedIndex]);
        }

        private void OnCADSelected(string cad_name, Config.CADAddon.CADAddonItem item)
        {
            // Assigns by key rather than adding, so repeated picks for one CAD replace each other
            // instead of throwing.
            m_SelectedItems[cad_name] = item;
        }
    }
}
