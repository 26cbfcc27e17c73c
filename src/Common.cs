/*
 * Shared enums and delegates: logger levels, control kinds, an OK/NG result state, and callbacks
 * for choosing a CAD add-on item and for a check event.
 */
using System;

namespace AutoUpdate
{
    public enum LOGGER_STATE
    {
        State_System = 0,
        State_Error = 1,
        State_Warnning = 2,
        State_Information = 3,
        State_Debug = 4
    }

    public enum MEXLABEL_STATE
    {
        Button = 0,
        Check = 1,
        Radio = 2,
        Static = 3
    }

    public enum ResultState
    {
        OK = 0,
        NG = 1
    }

    public delegate void fnOnCADSelected(string cad_name, Config.CADAddon.CADAddonItem item);

    public delegate void fnOnChecked(object sender, EventArgs e);
}
