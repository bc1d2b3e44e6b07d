/*
 * Read-only admin endpoints under /api/admin return the registered settings, the active logging
 * rules, the newest in-memory log entries, the assembly version and the base URL the client used.
 * Each action reads a shared singleton or the current request and keeps no state of its own.
 */
using Microsoft.AspNetCore.Mvc;
using ObvaRo.GalroRix.Controllers.Models;
using ObvaRo.GalroRix.Http;
using ObvaRo.GalroRix.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObvaRo.GalroRix.Controllers
{
    [ApiController]
    [Route("/api/admin")]
    public class AdminController : ApiControllerBase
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

        [HttpGet("log")]
        public IEnumerable<MemoryLogger.LogQueueEntry> GetLogEntries()
        {
            // GetLogEntries returns entries oldest first, so reversing before Take(100) yields the
            // 100 newest, newest first. If the queue holds fewer entries, all of them are
            // returned.
            return MemoryLogger.Instance.GetLogEntries().Reverse().Take(100);
        }
        
        [HttpGet("version")]
        public string GetVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor}";
        }
        
        [HttpGet("sitebase")]
        public string GetSiteBase()
        {
            return Request.Scheme + "://" + Request.Host.Value;
        }
       
    }
}
