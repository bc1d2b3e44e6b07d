/*
 * Serves read-only configuration under /api/config. It returns all settings values mapped through
 * SettingModel, the raw log settings list, the assembly version, and the scheme and host of the
 * current request. Each action only reads shared singleton state or the request, and nothing is
 * changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using ObvaRo.GalroRix.Controllers.Models;
using ObvaRo.GalroRix.Settings;

namespace ObvaRo.GalroRix.Controllers
{
    [Route("/api/config")]
    [ApiController]
    public class ConfigController : ControllerBase
    {
        [HttpGet("settings")]
        public IEnumerable<SettingModel> GetSettings()
        {
            return Settings.Settings.Instance.AllSettings.Values.Select(SettingModel.FromSettingValue);
        }

        [HttpGet("logsettings")]
        public IList<object> GetLogSettings()
        {
            return Settings.Settings.Instance.LogSettings;
        }

        [HttpGet("version")]
        public string GetVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Minor is padded to two digits, so version 1.5 is returned as "1.05".
            return $"{version.Major}.{version.Minor:D2}";
        }

        [HttpGet("sitebase")]
        public string GetSiteBase()
        {
            return Request.Scheme + "://" + Request.Host.Value;
        }

    }
}
