namespace AutoUpdate
{
    /// <summary>
    /// Picks the new-add-on task for a CAD version name. Names without their own task (NX,
    /// SolidWorks) get the common NewAddonTask.
    /// </summary>
    public class NewAddonTaskFactory
    {
        private static NewAddonTaskFactory m_Instance = null;

        private NewAddonTaskFactory()
        {

        }

        public static NewAddonTaskFactory Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new NewAddonTaskFactory();
                }
                return m_Instance;
            }
        }

        public IFNewAddonTask CreateNewAddonTaskIF(string cad)
        {
            if (cad.Equals("Catia"))
            {
                return new CatiaNewAddonTask();
            }
            else if (cad.Equals("ProE-CREO"))
            {
                return new ProENewAddonTask();
            }
            else if (cad.Equals("AutoCAD"))
            {
                return new AutoCADNewAddonTask();
            }

            return new NewAddonTask();
        }
    }
}
