/*
 * Holds one registry value to write (key path, value name, value and kind, which defaults to
 * string) and writes batches of them under a given root hive. Each element is written on its own:
 * its key is opened, or created when missing, with write access, then the value is set and the key
 * handle disposed before the next element.
 */
using System;
using System.Collections.Generic;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.Helpers;
using Enterprise.Common.ManagedExtensions;
using Microsoft.Win32;

namespace Enterprise.Installation.CustomActions
{
    public sealed class RegistryValueElement
    {
        public const string DefaultValue = "";

        private readonly string _keyName;
        private readonly string _valueName;
        private readonly object _value;
        private readonly RegistryValueKind _valueKind;

        public RegistryValueElement(string keyName, string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            _keyName = keyName;
            _valueName = valueName;
            _value = value;
            _valueKind = valueKind;
        }

        /// <summary>
        /// Elements are written in enumeration order, so a later element with the same key path and
        /// value name overwrites an earlier one; an exception stops the loop and leaves earlier
        /// writes in place.
        /// </summary>
        public static void SetRegistryValues(RegistryKey rootHive, IEnumerable<RegistryValueElement> values)
        {
            values.ForEach(valueElement =>
                SetRegistryValue(rootHive, valueElement._keyName, valueElement._valueName, valueElement._value, valueElement._valueKind));
        }

        private static void SetRegistryValue(RegistryKey rootHive, String keyPath, String valueName, Object value, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            using (var key = RegistryHelper.OpenOrCreateSubKey(rootHive, keyPath, isWritable: true))
            {
                key.SetValue(valueName, value, valueKind);
            }
        }
    }
}
