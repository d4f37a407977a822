/*
 * Holds per-machine display and playback settings that are read from and written to an XML file in
 * the application's data folder. The Default property calls Load on first access and caches the
 * result. Load writes a default file when none exists, deserializes it, then rewrites both the
 * main file and a backup copy. If the main file cannot be read, the backup is deserialized and
 * copied back over the main file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

[XmlRoot("LocalSetting")]
public class LocalSetting
{
    [XmlElement("螢幕位置與長寬設定")]
    public Rectangle WindowRectangle = new Rectangle(0, 0, 9120, 1200);
    [XmlElement("解析度")]
    public Vector2 ContentSize = new Vector2(9120, 1200);
    [XmlElement("攝影機的選轉角度")]
    public float CameraAngle = 5;
    [XmlElement("點雲與3D建築影片播放速度")]
    public float PlayBack = 0.4f;
    [XmlElement("VR和360影片播放速度")]
    public float PlayBackVR = 1f;
    [XmlElement("說明框的位置")]
    public Vector3 InfoBoxPos = new Vector3(-2400, 0, 0);
    [XmlElement("媒體伺服器位址")]
    public string MediaServer = "http://203.0.113.10:55670";
  

    #region Loading and Saving

    /// <summary>
    /// Used for both deserializations: DTDs are rejected and no resolver is set, so a document with
    /// a DOCTYPE throws and falls to the backup path.
    /// </summary>
    private static readonly XmlReaderSettings SafeXmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

    private static LocalSetting _defaultInstance;
    public static LocalSetting Default
    {
        get
        {
            // Lazy initialization with no locking; the first caller triggers the file reads and
            // writes in Load.
            if (_defaultInstance == null)
            {
               
                _defaultInstance = Load();
            }
            return _defaultInstance;
        }
    }

    void Save(string path)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(LocalSetting));
        // FileMode.Create truncates an existing file, so each save fully replaces its previous
        // contents.
        using (FileStream stream = new FileStream(path, FileMode.Create))
        {
            serializer.Serialize(stream, this);
        }
    }

    static LocalSetting Load()
    {
        LocalSetting setting = null;
        string path = Path.Combine(Application.dataPath, "localSetting.xml");
        string tempPath = Path.Combine(Application.dataPath, "localSetting.bak");
        if (!File.Exists(path))
        {
            LocalSetting newSetting = new LocalSetting();
            newSetting.Save(path);
        }

        FileStream stream = new FileStream(path, FileMode.Open);
        XmlSerializer serializer = new XmlSerializer(typeof(LocalSetting));
        try
        {
            setting = serializer.Deserialize(XmlReader.Create(stream, SafeXmlSettings)) as LocalSetting;
            // The stream is closed here because Save reopens the same path with FileMode.Create.
            stream.Close();

            // Elements missing from the file keep their field defaults and are written back, so
            // the rewritten file lists each serialized field; the backup then copies a file that
            // just parsed.
            setting.Save(path);
            setting.Save(tempPath);
        }
        catch (Exception e)
        {
            stream.Close();
            Debug.LogError("Error while loading localsetting, try use temp one." + e.Message);
            using (FileStream tempFileStream = new FileStream(tempPath, FileMode.Open))
            {
                try
                {
                    setting = serializer.Deserialize(XmlReader.Create(tempFileStream, SafeXmlSettings)) as LocalSetting;
                    // Restores the main file from the backup so the next load can read it
                    // directly.
                    setting.Save(path);
                }
                catch (Exception err)
                {
                    Debug.LogError("Error while loading temp localsetting." + err.Message);
                }
            }
        }
        return setting;
    }

    [Serializable]
    public class Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        /// <summary>
        /// XmlSerializer needs a parameterless constructor.
        /// </summary>
        public Rectangle() { }

        public Rectangle(int x, int y, int width, int height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }
    }


    #endregion
}
