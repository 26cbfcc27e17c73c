/*
 * Reads an XML update configuration into one shared Config instance. ReadConfigFile loads the
 * document and walks it in a fixed order: config/CAD through LoadCADVersionInfo, then the logger
 * switch, then installer paths and UIDs, then each config/updater/programs/program through
 * ReadProcessInfo (which calls ReadTaskInfo and ReadStepInfo), and last config/authorize through
 * ReadAuthorize. Each helper reports through a Result, and an NG result stops the walk and passes
 * its message up. Exceptions from the XML parser, Int32.Parse or duplicate dictionary keys are
 * caught and turned into an error. Parsed data is added to the instance's lists and dictionaries,
 * which nothing here clears, so entries read before a failure stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace AutoUpdate
{
    public class Config
    {
        /// <summary>
        /// Registry key paths for one CAD version, named after its element under config/CAD; filled
        /// by LoadCADVersionInfo and looked up by GetCADAddonKey.
        /// </summary>
        public class CADVersionHKEY
        {
            /// <summary>
            /// LoadCADVersionInfo sets this true only when an x64 child exists; it stays false
            /// otherwise, even when x86HKEY is filled.
            /// </summary>
            protected bool m_Isx64HKEYValid = false;
            protected string m_Name = "";
            protected string m_x86HKEY = "";
            protected string m_x64HKEY = "";

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public string x86HKEY
            {
                get { return m_x86HKEY; }
                set { m_x86HKEY = value; }
            }

            public string x64HKEY
            {
                get { return m_x64HKEY; }
                set { m_x64HKEY = value; }
            }

            public bool Isx64HKEYValid
            {
                get { return m_Isx64HKEYValid; }
                set { m_Isx64HKEYValid = value; }
            }
        }

        /// <summary>
        /// Add-ons declared under one CAD version's add-on element. CAD is that version's element
        /// name, and Items is keyed by each add-on's name attribute, keeping the first of any
        /// duplicates.
        /// </summary>
        public class CADAddon
        {
            protected string m_CAD = "";
            protected string m_Name = "";
            protected Dictionary<string, CADAddonItem> m_Items = new Dictionary<string, CADAddonItem>();

            public string CAD
            {
                get { return m_CAD; }
                set { m_CAD = value; }
            }

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public Dictionary<string, CADAddonItem> Items
            {
                get { return m_Items; }
            }

            /// <summary>
            /// One add-on under add-on/CAD. ExecuteInfo maps '{category}_{core}' to a dictionary
            /// with the keys file, version, follow and follow-version; for example, category 'X'
            /// gives the keys 'X_32bit' and 'X_64bit'. A core gets an entry only when its file
            /// element exists.
            /// </summary>
            public class CADAddonItem
            {
                protected string m_CAD = "";
                protected string m_Name = "";
                protected string m_Core = "";
                protected string m_Version = "";
                protected string m_Category = "";
                protected string m_RegistryKey = "";
                protected string m_ParamVersion = "";
                protected string m_FolderKey = "";
                /// <summary>
                /// Obtained from NewAddonTaskFactory for the CAD name when the item is read.
                /// </summary>
                protected IFNewAddonTask m_NewAddonTask = null;

                protected Dictionary<string, Dictionary<string, string>> m_ExecuteInfo = new Dictionary<string, Dictionary<string, string>>();

                public string CAD
                {
                    get { return m_CAD; }
                    set { m_CAD = value; }
                }

                public string Name
                {
                    get { return m_Name; }
                    set { m_Name = value; }
                }

                public string Core
                {
                    get { return m_Core; }
                    set { m_Core = value; }
                }

                public string Version
                {
                    get { return m_Version; }
                    set { m_Version = value; }
                }

                public string Category
                {
                    get { return m_Category; }
                    set { m_Category = value; }
                }

                public string RegistryKey
                {
                    get { return m_RegistryKey; }
                    set { m_RegistryKey = value; }
                }

                public string ParamVersion
                {
                    get { return m_ParamVersion; }
                    set { m_ParamVersion = value; }
                }

                public string FolderKey
                {
                    get { return m_FolderKey; }
                    set { m_FolderKey = value; }
                }

                public Dictionary<string, Dictionary<string, string>> ExecuteInfo
                {
                    get { return m_ExecuteInfo; }
                }

                public IFNewAddonTask NewAddonTask
                {
                    get { return m_NewAddonTask; }
                    set { m_NewAddonTask = value; }
                }
            }
        }

        #region used to store task information

        public class TaskConfig
        {
            /// <summary>
            /// ReadTaskInfo parses this from the type attribute, compared lowercased: exe, ocx,
            /// update-version, check-version and auth. A missing attribute means EXE, and any other
            /// text is an error.
            /// </summary>
            public enum TaskType
            {
                EXE = 0,
                OCX = 1,
                UpdateVersion = 2,
                CheckVerion = 3,
                AUTH = 4
            }

            /// <summary>
            /// Read from the task's required 'no' attribute with Int32.Parse. It is the key in
            /// ProgConfig.Tasks, so two tasks with the same number make the Add throw.
            /// </summary>
            protected int m_SerialNo;
            protected string m_Name = "";
            protected TaskType m_Type;
            protected string m_File = "";
            protected string m_Version = "";
            protected string m_Parameters = "";        // only used when type=exe
            protected string m_RegisterKey = "";        // only used when type=update_version or type=check_version
            protected string m_RegisterValue = "";    // only used when type=check_version

            public int SerialNo
            {
                get { return m_SerialNo; }
                set { m_SerialNo = value; }
            }

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public TaskType Type
            {
                get { return m_Type; }
                set { m_Type = value; }
            }

            public string File
            {
                get { return m_File; }
                set { m_File = value; }
            }

            public string Version
            {
                get { return m_Version; }
                set { m_Version = value; }
            }

            public string Parameters
            {
                get { return m_Parameters; }
                set { m_Parameters = value; }
            }

            public string RegistryKey
            {
                get { return m_RegisterKey; }
                set { m_RegisterKey = value; }
            }

            public string RegisterValue
            {
                get { return m_RegisterValue; }
                set { m_RegisterValue = value; }
            }
        };

        #endregion
        /// <summary>
        /// One steps/step element of a program: Version is its version attribute and StepValue is
        /// its untrimmed inner text; ProgConfig.Steps is keyed by Version.
        /// </summary>
        public class StepConfig
        {
            protected string m_Version = "";    // current module version
            protected string m_StepValue = "";  // the next version which should install...

            public string Version
            {
                get { return m_Version; }
                set { m_Version = value; }
            }

            public string StepValue
            {
                get { return m_StepValue; }
                set { m_StepValue = value; }
            }
        };

        #region used to store modules information
        public class ProgConfig
        {
            #region Enum defination

            /// <summary>
            /// Set from the program's category attribute by an exact, case-sensitive match; any
            /// other text gives Unknown rather than an error.
            /// </summary>
            public enum ProgramCategory
            {
                Unknown = 0,
                GML = 1,
                GPL = 2,
            }

            /// <summary>
            /// Core-type text '32bit' gives Core_32bit and any other text gives Core_64bit. Without
            /// a core-type element the field keeps its default value, Core_32bit.
            /// </summary>
            public enum CoreDigital
            {
                Core_32bit = 0,
                Core_64bit = 1,
            }

            #endregion

            protected ProgramCategory m_Category;

            protected string m_Name = "";
            protected string m_WorkingFolder = "";
            protected string m_UID = "";
            protected string m_CAD = "";    // only useful for GML add-on
            protected CoreDigital m_CoreType;   // only useful for GML add-on

            protected Dictionary<int, TaskConfig> m_Tasks = new Dictionary<int, TaskConfig>();                  // key 是task的序号
            /// <summary>
            /// ReadProcessInfo keys this by each step's version attribute; a repeated version makes
            /// Add throw, which ReadConfigFile catches.
            /// </summary>
            protected Dictionary<string, StepConfig> m_Steps = new Dictionary<string, StepConfig>();			// key 是module的名称

            public ProgramCategory Category
            {
                get { return m_Category; }
                set { m_Category = value; }
            }

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public string WorkingFolder
            {
                get { return m_WorkingFolder; }
                set { m_WorkingFolder = value; }
            }

            public string UID
            {
                get { return m_UID; }
                set { m_UID = value; }
            }

            // the following features are unique to GML add-on...
            public string CAD
            {
                get { return m_CAD; }
                set { m_CAD = value; }
            }

            public CoreDigital CoreType
            {
                get { return m_CoreType; }
                set { m_CoreType = value; }
            }

            public Dictionary<int, TaskConfig> Tasks
            {
                get { return m_Tasks; }
            }

            public Dictionary<string, StepConfig> Steps
            {
                get { return m_Steps; }
            }

            /// <summary>
            /// Key under which ReadConfigFile stores the program in Programs. With no CAD it is
            /// just Name; otherwise it is Name plus the category, and anything other than GML,
            /// including Unknown, counts as GPL. Example: Name 'Tool' with a CAD set and Category
            /// GML gives 'Tool_GML', while the same program with an empty CAD gives 'Tool'.
            /// </summary>
            public string Key
            {
                get
                {
                    string category = m_Category == ProgramCategory.GML ? "GML" : "GPL";

                    if (string.IsNullOrEmpty(m_CAD))
                    {
                        return m_Name;
                    }
                    return string.Format("{0}_{1}", m_Name, category);
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Created on first read of Instance. The constructor is private, so all callers share this
        /// one object and the data ReadConfigFile adds to it.
        /// </summary>
        private static Config m_Instance;
        /// <summary>
        /// One entry per element under config/CAD, in document order. Repeated element names give
        /// repeated entries, and GetCADAddonKey returns the first of them.
        /// </summary>
        protected List<CADVersionHKEY> m_CADVersion = new List<CADVersionHKEY>();
        /// <summary>
        /// Keyed by CAD version name; an add-on group is stored here only once its add-on element
        /// has at least one CAD child.
        /// </summary>
        protected Dictionary<string, CADAddon> m_CADAddonList = new Dictionary<string, CADAddon>();
        /// <summary>
        /// Inner text of each config/authorize/auth element, untrimmed, in document order.
        /// </summary>
        protected List<string> m_Authorizes = new List<string>();

        protected string m_x86Installer = "";       // major installer
        protected string m_x64Installer = "";
        protected string m_GMLUID = "";
        protected string m_GPLUID = "";
        /// <summary>
        /// ReadConfigFile sets the two Installed flags from whether config/updater/installer/GML
        /// and /GPL exist; when an element is missing, the matching UID field keeps its earlier
        /// value.
        /// </summary>
        protected bool m_GMLInstalled = false;
        protected bool m_GPLInstalled = false;
        protected string m_ReferenceAddress = "";

        /// <summary>
        /// Filled using ProgConfig.Key as the key, which appends _GML or _GPL to the name when a
        /// CAD is set; a repeated key makes Add throw inside ReadConfigFile.
        /// </summary>
        protected Dictionary<string, ProgConfig> m_Programs = new Dictionary<string, ProgConfig>();     // key is program's name

        #region Initialize singleton instance

        private Config()
        {
            
        }

        /// <summary>
        /// Creates the shared instance lazily on first access; later reads return the same object.
        /// </summary>
        public static Config Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new Config();
                }
                return m_Instance;
            }
        }

        public List<CADVersionHKEY> CADVersion
        {
            get { return m_CADVersion; }
        }

        public Dictionary<string, CADAddon> CADAddonList
        {
            get { return m_CADAddonList; }
            // Replacing the dictionary drops whatever LoadCADVersionInfo added; later loads add to
            // the new one.
            set { m_CADAddonList = value; }
        }

        public List<string> Authorizes
        {
            get { return m_Authorizes; }
        }

        public string x86Installer
        {
            get { return m_x86Installer; }
            set { m_x86Installer = value; }
        }

        public string x64Installer
        {
            get { return m_x64Installer; }
            set { m_x64Installer = value; }
        }

        public string GMLUID
        {
            get { return m_GMLUID; }
            set { m_GMLUID = value; }
        }

        public string GPLUID
        {
            get { return m_GPLUID; }
            set { m_GPLUID = value; }
        }

        public bool GMLInstalled
        {
            get { return m_GMLInstalled; }
            set { m_GMLInstalled = value; }
        }

        public bool GPLInstalled
        {
            get { return m_GPLInstalled; }
            set { m_GPLInstalled = value; }
        }

        public string ReferenceAddress
        {
            get { return m_ReferenceAddress; }
            set { m_ReferenceAddress = value; }
        }

        public Dictionary<string, ProgConfig> Programs
        {
            get { return m_Programs; }
        }

        #endregion

        #region Export interfaces

        /// <summary>
        /// Scans CADVersion in order for an exact, case-sensitive name match. It returns the first
        /// hit, or null when nothing matches or nothing has been loaded.
        /// </summary>
        public CADVersionHKEY GetCADAddonKey(string name)
        {
            foreach (CADVersionHKEY v in m_CADVersion)
            {
                if (v.Name.Equals(name))
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an NG result with a message when the file is missing, a section is invalid or
        /// any exception is thrown; callers test State, since Value is not set here. On success the
        /// data is in this instance's properties, and the logger switch and level are applied as a
        /// side effect.
        /// </summary>
        public Result<bool> ReadConfigFile(string file)
        {
            var result = new Result<bool>();
            if (!File.Exists(file))
            {
                result.SetError("Not found config file.");
                return result;
            }

            try
            {
                var doc = new XmlDocument();
                doc.Load(file);

                #region read CAD version file
                // config/CAD must exist: a null node makes LoadCADVersionInfo throw on ChildNodes,
                // and the catch below turns that into an error result.
                XmlNode cad = doc.SelectSingleNode("config/CAD");
                // The helper's result replaces this one, so an NG result from it is returned as
                // is.
                result = LoadCADVersionInfo(cad);
                if (result.State == ResultState.NG)
                {
                    return result;
                }
                #endregion

                #region read logger flag value
                XmlNode loggerNode = doc.SelectSingleNode("config/logger");
                // The text is trimmed and compared case-insensitively: only 'yes' turns logging on
                // and any other text turns it off. Without the element, the switch is left
                // unchanged.
                if (loggerNode != null)
                {
                    // read logger switch
                    if (loggerNode.InnerText.Trim().ToLower().Equals("yes"))
                    {
                        Program.IsLogger = true;
                    }
                    else
                    {
                        Program.IsLogger = false;
                    }

                    if (loggerNode.Attributes["type"] != null)
                    {
                        string loggerLevel = loggerNode.Attributes["type"].Value;

                        string[] loggerType = new string[] 
                        {
                            "SYS",
                            "ERR",
                            "WRN",
                            "INF",
                            "DBG"
                        };

                        // Maps the type attribute to its position in the array, SYS=0 through
                        // DBG=4, and casts that to LOGGER_STATE. The match is case-sensitive, and
                        // text not in the list yields -1, which is cast unchanged.
                        Logger.Instance.Level = (LOGGER_STATE)Array.IndexOf(loggerType, loggerLevel);
                    }
                }
                #endregion

                #region read updater information
                // Installer paths are optional; a missing element leaves the earlier value.
                XmlNode updater = doc.SelectSingleNode("config/updater/installer/x86");
                if (updater != null)
                {
                    m_x86Installer = updater.InnerText.Trim();
                }

                updater = doc.SelectSingleNode("config/updater/installer/x64");
                if (updater != null)
                {
                    m_x64Installer = updater.InnerText.Trim();
                }

                // A missing UID element only raises a warning: the matching Installed flag goes
                // false and reading continues.
                XmlNode uidNode = doc.SelectSingleNode("config/updater/installer/GML");
                if (uidNode == null)
                {
                    m_GMLInstalled = false;
                    Logger.Instance.Write(LOGGER_STATE.State_Warnning, "Not found GML's UID information.");
                }
                else
                {
                    m_GMLInstalled = true;
                    m_GMLUID = uidNode.InnerText.Trim();
                }

                uidNode = doc.SelectSingleNode("config/updater/installer/GPL");
                if (uidNode == null)
                {
                    Logger.Instance.Write(LOGGER_STATE.State_Warnning, "Not found GPL's UID information.");
                    m_GPLInstalled = false;
                }
                else
                {
                    m_GPLInstalled = true;
                    m_GPLUID = uidNode.InnerText.Trim();
                }
                #endregion

                #region read program setting
                // Programs are read in document order. The first invalid one stops the loop, and
                // programs added before it stay in Programs.
                XmlNodeList processNodes = doc.SelectNodes("config/updater/programs/program");
                foreach (XmlNode node in processNodes)
                {
                    Result<ProgConfig> process_result = ReadProcessInfo(node);

                    if (process_result.State == ResultState.NG)
                    {
                        result.SetError(process_result.Message);
                        return result;
                    }
                    // Two programs that produce the same Key make Add throw an ArgumentException,
                    // which the catch below reports.
                    m_Programs.Add(process_result.Value.Key, process_result.Value);
                }
                #endregion

                #region read authorize
                {
                    XmlNode authorize = doc.SelectSingleNode("config/authorize");
                    if (authorize != null)
                    {
                        // ReadAuthorize never sets an error, so the result stays successful.
                        result = ReadAuthorize(authorize);
                    }
                }
                #endregion
            }
            catch (System.Exception e)
            {
                // Parser errors, a non-numeric task 'no', duplicate keys and a missing config/CAD
                // all end here; data already added is kept.
                result.SetError(e.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, e.Message);
            }
            return result;
        }

        #endregion

        #region Load configuration file

        #region Load CAD version infomation
        /// <summary>
        /// Each element child of the CAD node is a CAD version. Its element name becomes Name, and
        /// its optional x86 and x64 children give the registry keys. An optional add-on child
        /// yields one CADAddon, whose items come from the add-on/CAD elements that carry a name
        /// attribute. A CAD element without a category attribute stops the whole load with an error
        /// and leaves earlier versions and items in place.
        /// </summary>
        private Result<bool> LoadCADVersionInfo(XmlNode node)
        {
            Result<bool> result = new Result<bool>();
            foreach (XmlNode item in node.ChildNodes)
            {
                // Skips comment, text and whitespace nodes, so only elements become versions.
                if (item.NodeType == XmlNodeType.Element)
                {
                    CADVersionHKEY vInfo = new CADVersionHKEY();
                    vInfo.Name = item.Name;

                    if (item.SelectSingleNode("x86") != null)
                    {
                        vInfo.x86HKEY = item.SelectSingleNode("x86").InnerText;
                        vInfo.Isx64HKEYValid = false;
                    }

                    // x64 is checked after x86, so a version with both children ends with the flag
                    // true.
                    if (item.SelectSingleNode("x64") != null)
                    {
                        vInfo.x64HKEY = item.SelectSingleNode("x64").InnerText;
                        vInfo.Isx64HKEYValid = true;
                    }
                    // Added before its add-on section is read, so a version stays listed even if
                    // that section fails.
                    m_CADVersion.Add(vInfo);

                    // load add-on information...
                    XmlNode addonNode = item.SelectSingleNode("add-on");
                    if (addonNode != null)
                    {
                        CADAddon addon = new CADAddon();
                        addon.CAD = vInfo.Name;
                        XmlNodeList categoryNodeList = addonNode.SelectNodes("CAD");
                        foreach (XmlNode category in categoryNodeList)
                        {
                            if (category.Attributes["name"] != null)
                            {
                                CADAddon.CADAddonItem addon_item = new CADAddon.CADAddonItem();
                                addon_item.NewAddonTask = NewAddonTaskFactory.Instance.CreateNewAddonTaskIF(addon.CAD);
                                addon_item.CAD = addon.CAD;
                                addon_item.Name = category.Attributes["name"].Value;   // 这个是AddOn的名字
                                if (category.Attributes["version"] != null)
                                {
                                    addon_item.Version = category.Attributes["version"].Value;
                                }

                                // category is required and feeds the '{category}_{core}' paths
                                // below; without it the method returns at once with an error.
                                if (category.Attributes["category"] != null)
                                {
                                    addon_item.Category = category.Attributes["category"].Value;
                                }
                                else
                                {
                                    result.SetError("Not found category attribute on add-on/CAD label.");
                                    return result;
                                }

                                if (category.Attributes["param-version"] != null)
                                {
                                    addon_item.ParamVersion = category.Attributes["param-version"].Value;
                                }

                                // Each core is looked up under its own subelement. Example:
                                // category 'A' searches 'A_32bit/file' and then 'A_64bit/file'.
                                string[] coreType = new string[]{
                                    "32bit",
                                    "64bit"
                                };

                                string categoryfield = addon_item.Category;
                                foreach (string item_core in coreType)
                                {
                                    addon_item.Core = item_core;

                                    string file = "";
                                    string version = "";
                                    string follow = "";
                                    string follow_version = "";
                                    string localField = string.Format("{0}_{1}", categoryfield, item_core);

                                    XmlNode file_node = category.SelectSingleNode(string.Format("{0}/file", localField));
                                    XmlNode version_node = category.SelectSingleNode(string.Format("{0}/version", localField));
                                    XmlNode follow_node = category.SelectSingleNode(string.Format("{0}/follow", localField));

                                    // A core without a file element gets no ExecuteInfo entry.
                                    // version, follow and follow's version attribute are optional
                                    // and default to empty strings.
                                    if (file_node != null)
                                    {
                                        file = file_node.InnerText;

                                        if (version_node != null)
                                        {
                                            version = version_node.InnerText;
                                        }

                                        if (follow_node != null)
                                        {
                                            // Only the follow text is trimmed; file and version
                                            // text are stored as is.
                                            follow = follow_node.InnerText.Trim();
                                            if (follow_node.Attributes["version"] != null)
                                            {
                                                follow_version = follow_node.Attributes["version"].Value;
                                            }
                                        }

                                        if (!addon_item.ExecuteInfo.ContainsKey(localField))
                                        {
                                            Dictionary<string, string> values = new Dictionary<string, string>();
                                            values.Add("file", file);
                                            values.Add("version", version);
                                            values.Add("follow", follow);
                                            values.Add("follow-version", follow_version);

                                            addon_item.ExecuteInfo.Add(localField, values);
                                        }
                                    }
                                }

                                // For duplicate add-on names the first item is kept and later ones
                                // are dropped.
                                if (!addon.Items.ContainsKey(addon_item.Name))
                                {
                                    addon.Items.Add(addon_item.Name, addon_item);
                                }
                            }

                            // Runs for every CAD child, named or not, so the group is registered
                            // once it has at least one child and is filled afterwards through the
                            // same reference. If the name is already present, as for a second
                            // version element with the same name, this group is not registered.
                            if (!m_CADAddonList.ContainsKey(addon.CAD))
                            {
                                m_CADAddonList.Add(addon.CAD, addon);
                            }
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Builds a ProgConfig from one program element. name, category and UID are required; cad
        /// and core-type are optional. Tasks and steps are read after UID, and the first failing
        /// one makes the whole program fail with that task's or step's message.
        /// </summary>
        private Result<ProgConfig> ReadProcessInfo(XmlNode node)
        {
            var result = new Result<ProgConfig>();
            result.Value = new ProgConfig();
            if (node.Attributes["name"] == null)
            {
                result.SetError("Not found name attribute in program node.");
                return result;
            }
            // Name is read first so that the UID error message below can include it.
            result.Value.Name = node.Attributes["name"].Value.Trim();
            
            #region read process category
            var category = node.Attributes["category"];
            if (category == null)
            {
                result.SetError("Not found category attribute in program node.");
                return result;
            }
            var categoryString = category.Value.Trim();
            if (categoryString.Equals("GML"))
            {
                result.Value.Category = ProgConfig.ProgramCategory.GML;
            }
            else if (categoryString.Equals("GPL"))
            {
                result.Value.Category = ProgConfig.ProgramCategory.GPL;
            }
            else
            {
                result.Value.Category = ProgConfig.ProgramCategory.Unknown;
            }
            #endregion

            #region read cad version or core type 
            if (node.SelectSingleNode("cad") != null)
            {
                result.Value.CAD = node.SelectSingleNode("cad").InnerText.Trim();
            }

            if (node.SelectSingleNode("core-type") != null)
            {
                string coretype = node.SelectSingleNode("core-type").InnerText.Trim();
                result.Value.CoreType = coretype.Equals("32bit")
                    ? ProgConfig.CoreDigital.Core_32bit
                    : ProgConfig.CoreDigital.Core_64bit;
            }
            #endregion

            #region read UID information
            if (node.SelectSingleNode("UID") == null)
            {
                result.SetError(string.Format("Not found UID feature in {0} node.", result.Value.Name));
                return result;
            }
            result.Value.UID = node.SelectSingleNode("UID").InnerText.Trim();
            #endregion

            #region read task information
            XmlNodeList taskNodeList = node.SelectNodes("task");
            foreach (XmlNode item in taskNodeList)
            {
                var task_result = ReadTaskInfo(item);
                if (task_result.State == ResultState.NG)
                {
                    result.SetError(task_result.Message);
                    return result;
                }
                // Keyed by SerialNo; a repeated 'no' makes Add throw, which only ReadConfigFile's
                // catch handles.
                result.Value.Tasks.Add(task_result.Value.SerialNo, task_result.Value);
            }
            #endregion

            #region read step information
            taskNodeList = node.SelectNodes("steps/step");
            foreach (XmlNode item in taskNodeList)
			{
                var step_result = ReadStepInfo(item);
                if (step_result.State == ResultState.NG)
                {
                    result.SetError(step_result.Message);
                    return result;
                }
                result.Value.Steps.Add(step_result.Value.Version, step_result.Value);
			}
			#endregion

            return result;
        }

        /// <summary>
        /// Builds a TaskConfig from one task element. The 'no' attribute is required and must parse
        /// as an int; otherwise Int32.Parse throws and ReadConfigFile catches it. The type decides
        /// which children are required: file for exe and ocx, and hkey for update-version and
        /// check-version. name, version and parameters are read whenever present, for any type.
        /// </summary>
        private Result<TaskConfig> ReadTaskInfo(XmlNode node)
        {
            var result = new Result<TaskConfig>();
            result.Value = new TaskConfig();
            if (node.Attributes["no"] == null)
            {
                result.SetError("Not found 'no' feature in task node.");
                return result;
            }
            result.Value.SerialNo = System.Int32.Parse(node.Attributes["no"].Value);

            if (node.SelectSingleNode("name") != null)
            {
                result.Value.Name = node.SelectSingleNode("name").InnerText.Trim();
            }

            #region read type information
            if (node.Attributes["type"] == null)
            {
                result.Value.Type = TaskConfig.TaskType.EXE;
            }
            // The type text is lowercased before comparison, so 'EXE' and 'Exe' both match.
            var type = node.Attributes["type"] == null ? "exe" : node.Attributes["type"].Value;
            if (type.ToLower().Equals("exe"))
            {
                result.Value.Type = TaskConfig.TaskType.EXE;
            }
            else if (type.ToLower().Equals("ocx"))
            {
                result.Value.Type = TaskConfig.TaskType.OCX;
            }
            else if (type.ToLower().Equals("update-version"))
            {
                result.Value.Type = TaskConfig.TaskType.UpdateVersion;
            }
            else if (type.ToLower().Equals("check-version"))
            {
                result.Value.Type = TaskConfig.TaskType.CheckVerion;
            }
            else if (type.ToLower().Equals("auth"))
            {
                result.Value.Type = TaskConfig.TaskType.AUTH;
            }
            else
            {
                result.SetError("Unknow task type.");
                return result;
            }

            if (result.Value.Type == TaskConfig.TaskType.EXE || 
                result.Value.Type == TaskConfig.TaskType.OCX)
            {
                // exe and ocx tasks must name a file; its trimmed text is stored.
                if (node.SelectSingleNode("file") == null)
                {
                    result.SetError("Not found 'file' feature in task node.");
                    return result;
                }
                result.Value.File = node.SelectSingleNode("file").InnerText.Trim();
            }
            #endregion

            #region read other information
            if (node.SelectSingleNode("version") != null)
            {
                result.Value.Version = node.SelectSingleNode("version").InnerText.Trim();
            }

            if (node.SelectSingleNode("parameters") != null)
            {
                result.Value.Parameters = node.SelectSingleNode("parameters").InnerText.Trim();
            }

            if (result.Value.Type == TaskConfig.TaskType.UpdateVersion ||
                result.Value.Type == TaskConfig.TaskType.CheckVerion)
            {
                // hkey is required for both version task types; value is optional and stays empty
                // when absent.
                if (node.SelectSingleNode("hkey") == null)
                {
                    result.SetError("Not found HKEY feature in task node.");
                    return result;
                }
                result.Value.RegistryKey = node.SelectSingleNode("hkey").InnerText.Trim();

                if (node.SelectSingleNode("value") != null)
                {
                    result.Value.RegisterValue = node.SelectSingleNode("value").InnerText.Trim();
                }
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Steps need only a version attribute. Neither it nor the inner text is trimmed, so
        /// surrounding whitespace becomes part of the key and the value.
        /// </summary>
        private Result<StepConfig> ReadStepInfo(XmlNode node)
        {
            var result = new Result<StepConfig>();
            result.Value = new StepConfig();

            if (node.Attributes["version"] == null)
            {
                result.SetError("Not found version attribute in step node.");
                return result;
            }

            result.Value.Version = node.Attributes["version"].Value;
            result.Value.StepValue = node.InnerText;

            return result;
        }

        /// <summary>
        /// Appends the inner text of each direct auth child without trimming. It never reports an
        /// error, and an element with no auth children adds nothing.
        /// </summary>
        private Result<bool> ReadAuthorize(XmlNode root)
        {
            var result = new Result<bool>();
            XmlNodeList authorizeList = root.SelectNodes("auth");

            foreach (XmlNode node in authorizeList)
            {
                m_Authorizes.Add(node.InnerText);
            }
            return result;
        }
        #endregion
    }
}
