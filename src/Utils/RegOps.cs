/*
 * Wraps registry reads in helpers that catch and log every exception, return a bool for success,
 * and pass results out through ref parameters. Each helper closes the key it was given in its
 * finally block. RegUtil_GetKeyValueNameDataPair calls RegUtil_GetKeyValueNames on the same key
 * and then reads every listed value from its own opened subkey.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PreAgentUpgradeChecker.Utils
{
    public static class RegOps
    {
        //
        // Registry helper functions
        //
        public static bool RegUtil_GetKeyValueNames(RegistryKey hkey, string subKey, ref Object[] keyList)
        {
            bool bStatus = false;
            keyList = null;
            try
            {
                RegistryKey reg = hkey.OpenSubKey(subKey);
                // If the subkey is missing, OpenSubKey returns null, so this line throws and the
                // method returns false with keyList left null.
                keyList = reg.GetValueNames();
                bStatus = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error enumerating value names from registry " + e);
            }
            finally
            {
                // Runs on success and failure alike, so the key passed in is closed after every
                // call.
                hkey.Close();
            }

            return bStatus;
        }


        // Reads data for the specified value from the registry
        public static bool RegUtil_GetKeyValueData(RegistryKey hKey, string subKey,
                                                    string keyValueName, ref Object keyValueData)
        {
            bool bStatus = false;
            RegistryKey reg;
            // Each call gets a fresh sentinel, passed to GetValue as the default for a missing
            // value.
            Object nullValue = new Object();

            keyValueData = null;
            try
            {
                reg = hKey.OpenSubKey(subKey);
                keyValueData = reg.GetValue(keyValueName, nullValue);
                reg.Close();
                // When the value is absent, GetValue returns the sentinel itself, whose hash code
                // matches, so bStatus stays false.
                if (!keyValueData.GetHashCode().Equals(nullValue.GetHashCode()))
                {
                    bStatus = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading values from the registry " + e);
            }
            finally
            {
                hKey.Close();
            }

            return bStatus;
        }

        // helper function to read query all values and
        // value names from registry
        public static bool RegUtil_GetKeyValueNameDataPair(RegistryKey hKey, string subkey,
                                                ref ICollection<KeyValuePair<Object, Object>> kvpCollection)
        {
            bool bStatus = false;
            RegistryKey reg = null;
            // This array is replaced, because RegUtil_GetKeyValueNames sets the ref to null and
            // then to the real names.
            Object[] objKeyName = new Object[5];
            // Thrown when name enumeration fails, so the catch below logs it and the method
            // returns false.
            Exception ex = new ExecutionEngineException();
            kvpCollection = new List<KeyValuePair<Object, Object>>();

            try
            {
                reg = hKey.OpenSubKey(subkey);
                // The names come from a second open of the same subkey. The subkey opened above
                // stays open to read each value, even after this call closes hKey.
                if (!(RegUtil_GetKeyValueNames(hKey, subkey, ref objKeyName)))  throw ex;
                // Each pair holds a value name and its data. GetValue returns null for a value
                // removed between the two reads.
                foreach (object p in objKeyName)
                    kvpCollection.Add(new KeyValuePair<Object, Object>(p, reg.GetValue(p.ToString())));
                bStatus = true;

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                if (reg != null) reg.Close();
                hKey.Close();
            }


            return bStatus;
        }
    }
}
