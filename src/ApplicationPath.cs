using System;
using System.IO;
namespace MetaVideoEditorEvolved.Helper
{
    /// <summary>
    /// This class manage the differents folder where store the data for the application
    /// </summary>
    public static class ApplicationPath
    {
        private const string NameApplicationData = "MetaVideoEditorEvolved";
        private static string commonApplicationData;
        private static string addInConfiguration;
        private static string logs;
        
        /// <summary>
        /// The setters below create each folder when it is assigned, so every folder exists as soon
        /// as the class is first touched.
        /// </summary>
        static ApplicationPath()
        {
            // CommonApplicationData is shared by all users of the machine; it must be set first
            // because the other two folders are built under it.
            commonApplicationData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), NameApplicationData);
            AddInConfiguration = Path.Combine(commonApplicationData, "AddIn");
            Logs = Path.Combine(commonApplicationData, "Logs");
        }
        /// <summary>
        /// Getter to retrieve the path
        /// </summary>
        public static string CommonApplicationData
        {
            get
            {
                return commonApplicationData;
            }
        }
        /// <summary>
        /// Getter and Setter to retrieve the path
        /// </summary>
        public static string AddInConfiguration
        {
            get
            {
                return addInConfiguration;
            }
            // Private so the folder is created once here; a setter that runs later would skip the
            // creation only if the folder already exists.
            private set
            {
                addInConfiguration = value;
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }
            }
        }
        /// <summary>
        /// Getter and Setter to retrieve the path
        /// </summary>
        public static string Logs
        {
            get
            {
                return logs;
            }
            private set
            {
                logs = value;
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                }
            }
        }
    }
}
