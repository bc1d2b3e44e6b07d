using System;
using System.CommandLine;

namespace ObvaRo.GalroRix.Settings
{
    /// <summary>
    /// Interface describing the setting value exposed by the control classes.
    /// </summary>
    public interface ISettingValue
    {
        /// <summary>
        /// Name of the setting. 
        /// </summary>
        public Settings.SettingNameEnum Name { get; }
       
        /// <summary>
        /// Description of the setting. 
        /// </summary>
        public string Description { get; }
       
        /// <summary>
        /// Category of the setting.
        /// </summary>
        public Settings.SettingCategoryEnum Category { get; }
   
        /// <summary>
        /// Source of the setting - did it came from a command line argument or config file. 
        /// <para>Can also be read and set in order to enable retrieving the setting value when the setting is of generalized type (e.g. when iterating a list of ISettingValue). </para>
        /// </summary>
        public Settings.SettingSource Source { get; set; }

        /// <summary>
        /// Type of the setting.
        /// </summary>
        public Type Type { get; }
       
        /// <summary>
        /// Returns an option item of that setting.
        /// </summary>
        /// <returns>Option for inclusion into a command.</returns>
        public Option GetCommandLineOption();
        /// <summary>
        /// Flag indicating whether that setting has a command line option. 
        /// </summary>
        public bool HaveCommandLineArg { get; set; }
    }    
}
