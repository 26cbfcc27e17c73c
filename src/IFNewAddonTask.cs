/*
 * Contract for building the list of update tasks that one CAD add-on item needs.
 */
using System.Collections.Generic;

namespace AutoUpdate
{
    public interface IFNewAddonTask
    {
        List<UpdateTask> GetNewAddonTask(Config.CADAddon.CADAddonItem item);
    }
}
