using Ixbelio.Framework;
using System;
using System.Reflection;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model for the About window.
    /// </summary>
    public class AboutViewModel : WindowViewModel
    {
        #region Fields (4) 

        string _appName;
        string _title;
        string _appVersion;
        string _copyright;

        #endregion Fields

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the <see cref="AboutViewModel"/> class.
        /// </summary>
        public AboutViewModel()
        {
            // Name and version come from the assembly that contains this class, not the entry
            // assembly.
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            _appName = assemblyName.Name;
            _title = "About " + _appName;

            var version = assemblyName.Version;
            if (version.Revision > 0)
                _appVersion = string.Format("v{0}.{1}.{2} B{3}", version.Major, version.Minor, version.Build, version.Revision);
            else
                _appVersion = string.Format("v{0}.{1}.{2}", version.Major, version.Minor, version.Build);

            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            // The assembly must declare an AssemblyCopyrightAttribute, because an empty result
            // array makes index 0 throw.
            _copyright = ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright;
        }

        #endregion Constructors 

        #region Properties (4) 

        /// <summary>
        /// Gets the name of the app.
        /// </summary>
        public string AppName
        {
            get { return _appName; }
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        public string Title
        {
            get { return _title; }
        }

        /// <summary>
        /// Gets the app version.
        /// </summary>
        public string AppVersion
        {
            get { return _appVersion; }
        }

        /// <summary>
        /// Gets the app copyright.
        /// </summary>
        public string AppCopyright
        {
            get { return _copyright; }
        }

        #endregion Properties 
    }
}
