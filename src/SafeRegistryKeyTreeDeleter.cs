/*
 * Deletes a registry subkey with its whole tree, and does nothing when the parent key is null or
 * the subkey does not exist.
 */
using Microsoft.Win32;

namespace Enterprise.Installation.CustomActions
{
    public static class SafeRegistryKeyTreeDeleter
    {
        public static void Delete(RegistryKey parentKey, string subKey)
        {
            var subKeyToCheck = parentKey?.OpenSubKey(subKey);
            if (subKeyToCheck == null)
            {
                return;
            }

            try
            {
                parentKey.DeleteSubKeyTree(subKey);
            }
            finally
            {
                // The probe handle is closed even when the delete throws.
                subKeyToCheck.Close();
            }
        }
    }
}
