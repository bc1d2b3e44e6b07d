/*
 * Builds a string-only view of a setting for clients. Name, description, category and source are
 * always filled in. Value and Default are filled by casting to the SettingValue whose type
 * argument matches Type, for string, string array, bool or int. Any other Type leaves Value and
 * Default null.
 */
using ObvaRo.GalroRix.Settings;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace ObvaRo.GalroRix.Controllers.Models
{    
    public class SettingModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }

        public string Source { get; set; }
        public string Default { get; set; }
        public string Value { get; set; }

        public static SettingModel FromSettingValue(ISettingValue settingValue)
        {
            SettingModel setting = new SettingModel
            {
                Name = settingValue.Name.ToString().ToLower(),
                Description = settingValue.Description,
                Category = settingValue.Category.ToString(),
                Source = settingValue.Source.ToString()
            };

            if (settingValue.Type == typeof(string))
            {
                // This cast depends on Type matching the generic argument; a mismatch throws
                // InvalidCastException.
                var theSetting = (SettingValue<string>)settingValue;
                setting.Value = theSetting.Value;
                setting.Default = theSetting.DefaultValue;
            }
            else if (settingValue.Type == typeof(string[]))
            {
                var theSetting = (SettingValue<string[]>)settingValue;
                // Joins entries with a comma and space, e.g. "a", "b" becomes "a, b"; an empty list
                // gives an empty string.
                setting.Value = string.Join(", ", theSetting.Value);
                setting.Default = string.Join(", ", theSetting.DefaultValue);
            }
            else if (settingValue.Type == typeof(bool))
            {
                var theSetting = (SettingValue<bool>)settingValue;
                // bool.ToString gives "True" or "False" with a capital first letter.
                setting.Value = theSetting.Value.ToString();
                setting.Default = theSetting.DefaultValue.ToString();
            }
            else if (settingValue.Type == typeof(int))
            {
                var theSetting = (SettingValue<int>)settingValue;
                // int.ToString gives plain digits, so 42 becomes "42".
                setting.Value = theSetting.Value.ToString();
                setting.Default = theSetting.DefaultValue.ToString();
            }

            return setting;            
        }
    }    
}
