/*
 * Stores string values encrypted with Windows DPAPI at machine scope, using the application name
 * as extra entropy, and keeps two copies of each one. The first copy is one Base64 string per key
 * under a per-user registry key; the second is a JSON dictionary of those same Base64 strings,
 * encrypted again and written to a hidden system file under local application data.
 * SetInitialValues writes both stores from scratch, SetValue updates one key in both, and GetValue
 * reads both copies and compares them before decrypting. In GetValue, a mismatch raises
 * TrialTamperException and any other failure raises TrialDataCorruptException.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OfflineLicensing
{
    /// <summary>
    /// Thrown by GetValue when the registry copy and the file copy of a key differ.
    /// </summary>
    public class TrialTamperException : Exception
    {
        public TrialTamperException() { }
        public TrialTamperException(string message) : base(message) { }
        public TrialTamperException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Thrown by GetValue to wrap any other failure while reading or decrypting a value.
    /// </summary>
    public class TrialDataCorruptException : Exception
    {
        public TrialDataCorruptException() { }
        public TrialDataCorruptException(string message) : base(message) { }
        public TrialDataCorruptException(string message, Exception inner) : base(message, inner) { }
    }

    public class SecureStorage
    {
        public enum StorageLocation
        {
            Registry,
            HiddenFile,
            Both
        }

        private readonly string _registryPath;
        private readonly string _filePath;
        /// <summary>
        /// The UTF-8 bytes of the application name, passed to every Protect and Unprotect call, so
        /// data written under one name cannot be decrypted under another.
        /// </summary>
        private readonly byte[] _entropy;

        public SecureStorage(string appName)
        {
            // Relative to HKEY_CURRENT_USER; for appName "Foo" this gives Software\Foo\Data.
            _registryPath = @"Software\" + appName + @"\Data";
            _entropy = Encoding.UTF8.GetBytes(appName);

            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appName);
            _filePath = Path.Combine(appDataPath, "data.dat");

            // Ensure directory exists
            try
            {
                // A failure here is swallowed, so the first file write later fails inside that
                // method's own try block.
                Directory.CreateDirectory(appDataPath);
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// The value is encrypted once, and that one Base64 string goes to both stores, which keeps
        /// the copies identical for GetValue's comparison. Errors are printed and not rethrown, so
        /// a failure after the registry write leaves the registry updated and the file unchanged.
        /// </summary>
        public void SetValue(string key, string value)
        {
            try
            {
                string encrypted = Convert.ToBase64String(
                    ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(value),
                        _entropy,
                        DataProtectionScope.LocalMachine));

                // Save in Registry
                var regKey = Registry.CurrentUser.CreateSubKey(_registryPath);
                regKey.SetValue(key, encrypted);
                regKey.Close();

                // Save in Encrypted Hidden File
                FileAttributes currentAttributes = File.GetAttributes(_filePath);
                // Existing keys in the file are kept and only this key is replaced; if the file
                // cannot be read, the new file holds this key alone.
                Dictionary<string, string> values = ReadAllValuesFromFile() ?? new Dictionary<string, string>();
                values[key] = encrypted;

                string serializedData = JsonSerializer.Serialize(values);
                // The file therefore holds DPAPI output of a JSON object whose values are
                // themselves Base64 DPAPI strings.
                byte[] encryptedData = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(serializedData),
                    _entropy,
                    DataProtectionScope.LocalMachine);

                File.SetAttributes(_filePath, FileAttributes.Normal); // Remove hidden before writing
                File.Delete(_filePath);
                File.WriteAllBytes(_filePath, encryptedData);

                // Hidden and System are set again after every write, because they were cleared
                // just before it.
                File.SetAttributes(_filePath, FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Encrypts each entry separately, writes each one to the registry, then writes a file
        /// holding only these entries. Any earlier file contents are overwritten, so keys missing
        /// from the dictionary stay in the registry but disappear from the file. Errors are printed
        /// and swallowed.
        /// </summary>
        public void SetInitialValues(Dictionary<string, string> value)
        {
            try
            {
                Dictionary<string, string> encryptedValues = new Dictionary<string, string>();
                string encrypted = "";
                foreach (KeyValuePair<string, string> item in value)
                {
                    encrypted = Convert.ToBase64String(
                   ProtectedData.Protect(
                       Encoding.UTF8.GetBytes(item.Value),
                       _entropy,
                       DataProtectionScope.LocalMachine));
                    encryptedValues[item.Key] = encrypted;

                }

                // Save in Registry
                foreach (KeyValuePair<string, string> item in encryptedValues)
                {
                    var regKey = Registry.CurrentUser.CreateSubKey(_registryPath);
                    regKey.SetValue(item.Key, item.Value);
                    regKey.Close();

                }


                //   Save in Encrypted Hidden File
                string serializedData = JsonSerializer.Serialize(encryptedValues);
                byte[] encryptedData = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(serializedData),
                    _entropy,
                    DataProtectionScope.LocalMachine);




                File.WriteAllBytes(_filePath, encryptedData);


                File.SetAttributes(_filePath, FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns null only when both copies are missing or empty. The comparison is made on
        /// Base64 ciphertext, so both stores must hold the very same encrypted string, as the two
        /// writers ensure.
        /// </summary>
        public string GetValue(string key)
        {
            try
            {
                var regKey = Registry.CurrentUser.OpenSubKey(_registryPath);


                string encryptedRegistryValue = regKey?.GetValue(key) as string;
                regKey?.Close();

                Dictionary<string, string> values = ReadAllValuesFromFile();
                string encryptedFileValue = values != null && values.ContainsKey(key) ? values[key] : null;
                if (string.IsNullOrEmpty(encryptedRegistryValue) && string.IsNullOrEmpty(encryptedFileValue))
                {
                    return null;
                }



                // For example, if the registry holds a value but the file was deleted, the file
                // value is null and the registry value is not, so tampering is reported.
                if (encryptedRegistryValue != encryptedFileValue)
                {
                    throw new TrialTamperException("Data tampering detected.");
                }
                byte[] encryptedBytes = Convert.FromBase64String(encryptedRegistryValue);
                byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, _entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (TrialTamperException ex)
            {
                // The tamper exception is rethrown here so that the general catch below does not
                // rewrap it as corruption.
                throw ex;
            }
            catch (Exception ex)
            {
                throw new TrialDataCorruptException("Data is corrupted or unreadable.", ex);
            }
        }



        /// <summary>
        /// Returns null both when the file is missing and when reading, decrypting or parsing
        /// fails, so callers cannot tell the two cases apart.
        /// </summary>
        private Dictionary<string, string> ReadAllValuesFromFile()
        {
            try
            {

                if (!File.Exists(_filePath)) return null;

                byte[] decryptedBytes = ProtectedData.Unprotect(
                    ReadEncryptedFile(_filePath),
                    _entropy,
                    DataProtectionScope.LocalMachine);

                return JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(decryptedBytes));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads in a loop because a single Read may return fewer bytes than requested, and stops
        /// early if the stream ends. The cast to int limits the length to int range.
        /// </summary>
        private byte[] ReadEncryptedFile(string filePath)
        {
            try
            {
                byte[] fileBytes;
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    fileBytes = new byte[fs.Length];
                    int bytesRead = 0;
                    int bytesToRead = (int)fs.Length;
                    while (bytesToRead > 0)
                    {
                        int n = fs.Read(fileBytes, bytesRead, bytesToRead);
                        if (n == 0) break;
                        bytesRead += n;
                        bytesToRead -= n;
                    }
                }

                return fileBytes;
            }
            catch (IOException ex)
            {
                Console.WriteLine("An error occurred while reading the file: " + ex.Message);
                // The null return makes Unprotect throw, and ReadAllValuesFromFile's catch turns
                // that failure into null.
                return null;
            }
        }
    }
}
