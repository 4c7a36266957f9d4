/*
 * Loads and saves whole objects as XML files with XmlSerializer. A failed read is retried after a
 * pause. When the main file cannot be deserialized, loading falls back to its "_bk" copy, and data
 * taken from that copy is written back under the main name with permissions granted again.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FaxHistoryManagerLib
{
    public class XmlSerializationManager
    {
        /// <summary>
        /// Save as *.xml
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="obj"></param>
        public static void Object2Xml(string filePath, object obj)
        {
            // StreamWriter(path) creates or overwrites the file; the attached handlers are empty,
            // so unknown nodes and attributes are ignored.
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                serializer.UnknownNode += new XmlNodeEventHandler(serializer_unKnownNode);
                serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_unKnownAttribute);
                serializer.Serialize(writer, obj);
            }
        }

        /// <summary>
        /// Load from Xml
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="type"></param>
        /// <param name="retries">times a failed load is tried again, one second apart</param>
        /// <returns></returns>
        public static object Xml2Object(string filePath, Type type, int retries = 3)
        {
            // A missing file gives null without retrying. This also ends the chain when a backup's
            // own backup, e.g. history_bk_bk.xml, is tried.
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                object obj = new object();
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(type);
                    serializer.UnknownNode += new XmlNodeEventHandler(serializer_unKnownNode);
                    serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_unKnownAttribute);
                    try
                    {
                        obj = serializer.Deserialize(fileStream);
                    }
                    catch (System.InvalidOperationException)
                    {
                        // XmlSerializer reports bad content, including exceptions raised in
                        // ReadXml, as InvalidOperationException; the backup is then loaded with a
                        // fresh retry count.
                        string fileName = Path.GetFileNameWithoutExtension(filePath);
                        string backupPath = Path.Combine(Path.GetDirectoryName(filePath), fileName + "_bk" + Path.GetExtension(filePath));
                        fileStream.Close();
                        return Xml2Object(backupPath, type);
                    }
                }
                //Backup檔  改掉檔名並修改權限
                if (Path.GetFileNameWithoutExtension(filePath).EndsWith("_bk"))
                {
                    // Removes the three characters of "_bk" before the extension. For
                    // C:\data\history_bk.xml the extension has length 4, so 3 characters are
                    // removed at Length-7, giving C:\data\history.xml. The restored copy then gets
                    // Normal attributes, which clears Hidden.
                    string mainPath = filePath.Remove(filePath.Length - Path.GetExtension(filePath).Length - 3, 3);
                    File.Delete(mainPath);
                    File.Copy(filePath, mainPath, true);
                    File.SetAttributes(mainPath, FileAttributes.Normal);
                    new ModifyFaxHistory(mainPath).SetEveryone(mainPath);
                }
                return obj;
            }
            catch (Exception)
            {
                // Other failures, such as the file being held open by a writer, wait one second
                // and retry. With the default of 3, that makes up to four attempts before null is
                // returned.
                if (retries <= 0)
                    return null;
                Thread.Sleep(1000);
                return Xml2Object(filePath, type, retries - 1);
            }
        }

        protected static void serializer_unKnownNode(object sender, XmlNodeEventArgs e)
        {
        }
        protected static void serializer_unKnownAttribute(object sender, XmlAttributeEventArgs e)
        {
        }

    }
}
