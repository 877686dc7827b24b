/*
 * Serves the application settings at api/Settings. GET returns whatever ISettingsService currently
 * holds, and POST passes the posted body on for saving, answering with a success flag or a 500
 * carrying the exception message.
 */
using GardeLia.Models;
using GardeLia.Services;
using Microsoft.AspNetCore.Mvc;

namespace GardeLia.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class SettingsController : ControllerBase
    {
        private readonly ISettingsService _settingsService;

        public SettingsController(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        [HttpGet]
        public IActionResult GetSettings()
        {
            // Nothing catches exceptions here, so a failure in GetSettings goes to the framework's
            // default error handling.
            var settings = _settingsService.GetSettings();
            return Ok(settings);
        }

        [HttpPost]
        public IActionResult SaveSettings([FromBody] Settings settings)
        {
            try
            {
                _settingsService.SaveSettings(settings);
                return Ok(new { success = true, message = "Настройки сохранены" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Error = ex.Message });
            }
        }
    }
}
