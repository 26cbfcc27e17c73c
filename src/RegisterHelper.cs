/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE through direct Advapi32 calls, and every
 * open asks for the 64-bit registry view. Each public method strips a leading HKEY_LOCAL_MACHINE\
 * from its path, opens the key, does its work and closes the handle. Success or failure comes back
 * in a Result object, and errors are also logged. GetCATIACoreType and GetCATIAWorkingFolder
 * enumerate the subkeys of a path and read OSNAME, and DEST_FOLDER, from each through
 * GetMachineValue. GetProEWorkingFolder and GetAutoCADWorkingFolder use TraverseRegistryKey, which
 * searches subkeys recursively for a named value. The lazily created instance holds no state
 * beyond these constants.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace AutoUpdate
{
    public class RegisterHelper
    {
        // Registry hive handles that were not available in the original windows API's
        private static UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000);
        private static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001);
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
        private static UIntPtr HKEY_USERS = new UIntPtr(0x80000003);
        private static UIntPtr HKEY_CURRENT_CONFIG = new UIntPtr(0x80000005);

        /// <summary>
        /// Returns 0 (ERROR_SUCCESS) on success and a Win32 error code otherwise; on success
        /// phkResult holds a handle that must be released with RegCloseKey.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegOpenKeyEx(
              UIntPtr hKey,
              string lpSubKey,
              uint ulOptions,
              int samDesired,
              out UIntPtr phkResult
              );

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegCloseKey(
           UIntPtr hKey
           );

        /// <summary>
        /// lpcbData works both ways: on entry it is the buffer size in bytes, on return the number
        /// of bytes copied; a buffer that is too small makes the call fail instead of truncating.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegQueryValueEx(
              UIntPtr hKey,
              string lpValueName,
              int lpReserved,
              out uint lpType,
              System.Text.StringBuilder lpData,
              ref uint lpcbData);

        /// <summary>
        /// cbData is the byte length of lpData including its terminator; with CharSet.Auto the
        /// string is passed as UTF-16 on Windows.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegSetValueEx(
                              UIntPtr hKey,
                              string lpValueName,
                              int lpReserved,
                              uint dwType,
                              string lpData,
                              uint cbData);

        /// <summary>
        /// Fills lpValueName with the name of the index-th subkey and overwrites dwSize with that
        /// name's length, so the size must be restored before the next call; any nonzero result,
        /// including the end-of-list code, ends the loops below.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegEnumKeyEx(
                            UIntPtr hKey,
                            int index,
                            StringBuilder lpValueName,
                            ref int dwSize,
                            int lpReserved,
                            int lpData,
                            int cbData,
                            uint lpcbData
                            );

        private static int ERROR_SUCCESS = 0;
        /// <summary>
        /// Removed from incoming paths with Replace, so callers may pass either a full
        /// HKEY_LOCAL_MACHINE\ path or one relative to that hive.
        /// </summary>
        private static string LOCALMACHINE_KEY = "HKEY_LOCAL_MACHINE\\";
        private static uint REG_SZ = 1;
        private static int KEY_SET_VALUE = 0x0002;
        private static int KEY_QUERY_VALUE = 0x0001;
        private static int KEY_NOTIFY = 16;
        private static int KEY_WOW64_64KEY = 0x0100;
        private static int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        private static int READ_CONTROL = 0x00020000;
        private static int SYNCHRONIZE = 0x00100000;

        /// <summary>
        /// Evaluates to 0x20019 (0x20000 | 0x1 | 0x8 | 0x10); masking out SYNCHRONIZE changes
        /// nothing, since none of the parts include that bit.
        /// </summary>
        private static int KEY_READ = ((READ_CONTROL | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY)
                    & (~SYNCHRONIZE));
        /// <summary>
        /// 0x20119: read access plus KEY_WOW64_64KEY, which makes a 32-bit process open keys in the
        /// 64-bit registry view rather than the redirected one.
        /// </summary>
        private static int KEY_ALL_WOW64 = KEY_READ | KEY_WOW64_64KEY;

        /// <summary>
        /// Created on first read of Instance; every caller shares this one object.
        /// </summary>
        private static RegisterHelper m_Instance = null;
        private RegisterHelper() { }
        public static RegisterHelper Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new RegisterHelper();
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// Open HKEY LOCAL MACHINE
        /// </summary>
        /// <param name="path">
        /// No Contantd "HKEY_LOCAL_MACHINE\\"
        /// </param>
        public Result<bool> OpenMachineHKEYPath(string path)
        {
            // Only checks that the key exists and can be opened for reading; the handle is closed
            // at once and Value becomes true, while on failure Value keeps its default.
            Result<bool> result = new Result<bool>();
            try
            {
                // Example: "HKEY_LOCAL_MACHINE\SOFTWARE\Tool" becomes "SOFTWARE\Tool", which is
                // then opened relative to the hive handle.
                path = path.Replace(LOCALMACHINE_KEY, "");
                UIntPtr hKeyResult = UIntPtr.Zero;
                int r = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64, out hKeyResult);
                if (r != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    RegCloseKey(hKeyResult);
                    result.Value = true;
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns one named value under path as text; the registry type reported in lpType is not
        /// inspected, and on failure Value stays unset.
        /// </summary>
        public Result<string> GetMachineValue(string path, string key)
        {
            Result<string> result = new Result<string>();
            UIntPtr hKey = UIntPtr.Zero;
            try
            {
                path = path.Replace(LOCALMACHINE_KEY, "");
                int r0 = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64, out hKey);
                if (r0 != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    uint lpType = 0;
                    // size starts as the buffer's 1024 capacity; a value that does not fit makes
                    // the query fail, so the method returns an error rather than a shortened
                    // string.
                    uint size = 1024;
                    StringBuilder lpData = new StringBuilder((int)size);

                    int r1 = RegQueryValueEx(hKey, key, 0, out lpType, lpData, ref size);

                    // Closed before r1 is checked, so the handle is released whichever way the
                    // query ended.
                    RegCloseKey(hKey);

                    if (r1 != ERROR_SUCCESS)
                    {
                        result.SetError("Get key value failed.");
                        Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Query registry key {0}:{1} failed.", path, key));
                    }
                    else
                    {
                        // The marshalled text stops at the first null character, so the stored
                        // terminator is not part of the returned string.
                        result.Value = lpData.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
                // hKey is still Zero when the open itself threw, and then nothing is closed.
                if (hKey != UIntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }

            return result;
        }

        public Result<bool> SetMachineValue(string path, string key, string value)
        {
            Result<bool> result = new Result<bool>();
            UIntPtr hKey = UIntPtr.Zero;
            try
            {
                path = path.Replace(LOCALMACHINE_KEY, "");
                // KEY_SET_VALUE is added to the read rights because this handle is used to write.
                int r0 = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64 | KEY_SET_VALUE, out hKey);
                if (r0 != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    // Byte count of the UTF-16 text plus its null terminator, e.g. "C:\App" (6
                    // characters) gives (6 + 1) * 2 = 14.
                    uint dwSize = (uint)((value.Length + 1) * 2);
                    int r1 = RegSetValueEx(hKey, key, 0, REG_SZ, value, dwSize);
                    RegCloseKey(hKey);

                    if (r1 != ERROR_SUCCESS)
                    {
                        result.SetError("Get key value failed.");
                        Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Write registry key {0}:{1} failed.", path, key));
                    }
                    else
                    {
                        result.Value = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
                if (hKey != UIntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }
            return result;
        }

        /// <summary>
        /// Enumerates the subkeys of path and reads OSNAME from each: WIN64 sets the x64 flag,
        /// INTEL the intel flag, and other values set neither. The pair is (Key = intel, Value =
        /// x64), so subkeys holding INTEL and WIN64 give (true, true). Subkey paths are formed by
        /// appending the name directly, so path needs a trailing backslash.
        /// </summary>
        public Result<KeyValuePair<bool, bool>> GetCATIACoreType(string path)
        {
            Result<KeyValuePair<bool, bool>> result = new Result<KeyValuePair<bool, bool>>();
            UIntPtr hKey = UIntPtr.Zero;
            try
            {
                path = path.Replace(LOCALMACHINE_KEY, "");
                int r0 = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64, out hKey);
                if (r0 != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    bool is_support_intel = false;
                    bool is_support_x64 = false;

                    // index walks the subkeys from 0 upward; size is both the capacity passed in
                    // and the name length passed back.
                    int index = 0, size = 1024;
                    StringBuilder sb_name = new StringBuilder(size);
                    while (RegEnumKeyEx(hKey, index++, sb_name, ref size, 0, 0, 0, 0) == ERROR_SUCCESS)
                    {
                        string subKey = sb_name.ToString();
                        if (!string.IsNullOrEmpty(subKey))
                        {
                            // GetMachineValue opens and closes the subkey on its own, while hKey
                            // stays open for the enumeration.
                            Result<string> os_result = GetMachineValue(string.Format("{0}{1}", path, subKey), "OSNAME");
                            if (os_result.State == ResultState.NG)
                            {
                                // One subkey without OSNAME fails the whole call, discarding the
                                // flags found so far, and the enumeration handle is closed before
                                // the early return.
                                result.SetError(string.Format("Not found CATIA OSNAME information with registry key: {0}", subKey));
                                RegCloseKey(hKey);
                                return result;
                            }
                            if (os_result.Value.Equals("WIN64"))
                            {
                                is_support_x64 = true;
                            }
                            else if (os_result.Value.Equals("INTEL"))
                            {
                                is_support_intel = true;
                            }
                            // RegEnumKeyEx shrank size to the last name's length; restoring 1024
                            // with a fresh buffer lets a longer next name fit.
                            size = 1024;
                            sb_name = new StringBuilder(size);
                        }
                    }

                    result.Value = new KeyValuePair<bool, bool>(is_support_intel, is_support_x64);

                    RegCloseKey(hKey);
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
                if (hKey != UIntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }
            return result;
        }

        /// <summary>
        /// Like GetCATIACoreType, but also reads DEST_FOLDER from each subkey and returns the
        /// trimmed folders as (Key = intel, Value = x64). A kind with no subkey stays an empty
        /// string, and when several subkeys share an OSNAME the one enumerated last wins.
        /// </summary>
        public Result<KeyValuePair<string, string>> GetCATIAWorkingFolder(string path)
        {
            Result<KeyValuePair<string, string>> result = new Result<KeyValuePair<string, string>>();
            try
            {
                path = path.Replace(LOCALMACHINE_KEY, "");
                UIntPtr hKey = UIntPtr.Zero;
                int r0 = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64, out hKey);
                if (r0 != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    string working_folder_intel = "";
                    string working_folder_x64 = "";

                    int index = 0, size = 1024;
                    StringBuilder sb_name = new StringBuilder(size);
                    while (RegEnumKeyEx(hKey, index++, sb_name, ref size, 0, 0, 0, 0) == ERROR_SUCCESS)
                    {
                        string subKey = sb_name.ToString();
                        {
                            Result<string> osResult = GetMachineValue(string.Format("{0}{1}", path, subKey), "OSNAME");
                            if (osResult.State == ResultState.NG)
                            {
                                result.SetError(string.Format("Not found CATIA OSNAME information with registry key: {0}", subKey));
                                RegCloseKey(hKey);
                                return result;
                            }
                            // Both values are required; a subkey missing either ends the call with
                            // an error and no folders.
                            Result<string> folderResult = GetMachineValue(string.Format("{0}{1}", path, subKey), "DEST_FOLDER");
                            if (folderResult.State == ResultState.NG)
                            {
                                result.SetError(string.Format("Not found CATIA DEST_FOLDER information with registry key: {0}", subKey));
                                RegCloseKey(hKey);
                                return result;
                            }
                            if (osResult.Value.Equals("WIN64"))
                            {
                                working_folder_x64 = folderResult.Value.Trim();
                            }
                            else if (osResult.Value.Equals("INTEL"))
                            {
                                working_folder_intel = folderResult.Value.Trim();
                            }
                            size = 1024;
                            sb_name = new StringBuilder(size);
                        }
                    }

                    result.Value = new KeyValuePair<string, string>(working_folder_intel, working_folder_x64);

                    RegCloseKey(hKey);
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Depth-first search below hKey for the value named key. A subkey that holds the value
        /// contributes it and is not descended into; one that lacks it is opened and searched
        /// recursively. Results keep enumeration order, and the result is NG only when nothing was
        /// found anywhere below. Each miss is also logged as an error by GetMachineValue.
        /// </summary>
        private Result<List<string>> TraverseRegistryKey(UIntPtr hKey, string path, string key, bool isAll)
        {
            Result<List<string>> result = new Result<List<string>>();
            result.Value = new List<string>();
            int index = 0;
            int size = 1024;
            StringBuilder name = new StringBuilder(size);
            // Ensures a trailing backslash so subkey names can be appended, e.g. "SOFTWARE\X" plus
            // "Y" gives "SOFTWARE\X\Y".
            if (!path.Substring(path.Length - 1, 1).Equals(@"\"))
            {
                path += @"\";
            }
            while (RegEnumKeyEx(hKey, index++, name, ref size, 0, 0, 0, 0) == ERROR_SUCCESS)
            {
                string subKey = string.Format(@"{0}{1}", path, name.ToString().Trim());
                Result<string> tmp_result = GetMachineValue(subKey, key);
                if (tmp_result.State == ResultState.OK)
                {
                    result.Value.Add(tmp_result.Value);
                }
                else
                {
                    UIntPtr key_ptr = UIntPtr.Zero;
                    // The child is opened from the hive root with the full relative path built
                    // above, not from hKey.
                    if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, subKey, 0, KEY_ALL_WOW64, out key_ptr) == ERROR_SUCCESS)
                    {
                        Result<List<string>> tmp = TraverseRegistryKey(key_ptr, subKey, key, isAll);
                        // A subtree with no matches contributes nothing; the child handle is
                        // closed on both branches.
                        if (tmp.State == ResultState.OK && tmp.Value.Count > 0)
                        {
                            RegCloseKey(key_ptr);
                            result.Value.AddRange(tmp.Value);
                        }
                        else
                        {
                            RegCloseKey(key_ptr);
                            key_ptr = UIntPtr.Zero;
                        }
                    }
                }
                // Restores the name buffer, which RegEnumKeyEx shrank to the last name's length.
                size = 1024;
                name = new StringBuilder(size);
            }
            if (result.Value.Count == 0)
            {
                result.SetError("Not found special key value.");
            }
            return result;
        }

        /// <summary>
        /// Returns every InstallDir value found anywhere below path, in enumeration order; an NG
        /// result means none was found.
        /// </summary>
        public Result<List<string>> GetProEWorkingFolder(string path)
        {
            Result<List<string>> result = new Result<List<string>>();
            try
            {
                path = path.Replace(LOCALMACHINE_KEY, "");
                UIntPtr hKey = UIntPtr.Zero;
                int r0 = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64, out hKey);
                if (r0 != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    // The traversal's result replaces the local one, so its list, or its not-found
                    // error, passes straight to the caller.
                    result = TraverseRegistryKey(hKey, path, "InstallDir", true);
                    RegCloseKey(hKey);
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns only the first AcadLocation value found in depth-first enumeration order, even
        /// when several are registered.
        /// </summary>
        public Result<string> GetAutoCADWorkingFolder(string path)
        {
            Result<string> result = new Result<string>();
            try
            {
                path = path.Replace(LOCALMACHINE_KEY, "");
                UIntPtr hKey = UIntPtr.Zero;
                int r0 = RegOpenKeyEx(HKEY_LOCAL_MACHINE, path, 0, KEY_ALL_WOW64, out hKey);
                if (r0 != ERROR_SUCCESS)
                {
                    result.SetError("Open registry subkey failed.");
                    Logger.Instance.Write(LOGGER_STATE.State_Error, string.Format("Open registry key {0} failed.", path));
                }
                else
                {
                    Result<List<string>> tmp_result = TraverseRegistryKey(hKey, path, "AcadLocation", false);
                    // An OK traversal result always holds at least one entry, so index 0 exists.
                    if (tmp_result.State == ResultState.OK)
                    {
                        result.Value = tmp_result.Value[0];
                    }
                    else
                    {
                        result.SetError(tmp_result.Message);
                    }
                    RegCloseKey(hKey);
                }
            }
            catch (Exception ex)
            {
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            return result;
        }
    }
}
