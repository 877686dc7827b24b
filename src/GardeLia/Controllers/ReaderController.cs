/*
 * Exposes the reader over HTTP at the site root. GET status and GET read delegate to
 * IReaderService and turn any exception into a 500 carrying its message. POST Send takes a command
 * code from the first two characters of the request text and forwards it to the service. The last
 * Send answer sits in a static field shared by all requests, so a resend command can return it
 * without calling the service again.
 */
using Microsoft.AspNetCore.Mvc;
using GardeLia.Services;
using GardeLia.Models;

namespace GardeLia.Controllers
{
    [ApiController]
    [Route("")]
    public class ReaderController : ControllerBase
    {
        private readonly IReaderService _readerService;
        private readonly ILogger<ReaderController> _logger;
        /// <summary>
        /// Static because ASP.NET Core creates a controller per request; it holds the latest
        /// GetAnswer result across all callers and is null until a command has been answered.
        /// </summary>
        private static Answer _lastResponse;

        public ReaderController(IReaderService readerService, ILogger<ReaderController> logger)
        {
            _readerService = readerService;
            _logger = logger;
        }

        [HttpGet("status")]
        public async Task<IActionResult> GetStatus()
        {
            try
            {
                var isConnected = await _readerService.CheckStatusAsync();
                return Ok(new
                {
                    IsConnected = isConnected,
                    Message = isConnected ? "Устройство подключено" : "Устройство не подключено"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking status");
                return StatusCode(500, new { Error = ex.Message });
            }
        }

        [HttpGet("read")]
        public async Task<IActionResult> ReadTags()
        {
            try
            {
                var tags = await _readerService.ReadTagsAsync();
                return Ok(tags);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading tags");
                return StatusCode(500, new { Error = ex.Message });
            }
        }

        [HttpPost("Send")]
        public Answer SendCmd([FromBody] CmdRequest cmd)
        {
            // A body that is missing, or shorter than two characters, gets a null answer rather
            // than an error.
            if (cmd == null || string.IsNullOrEmpty(cmd.Request) || cmd.Request.Length < 2) return null;
            // Enum.TryParse accepts a member name or a decimal number, so "77" maps to ReadTagId
            // (0x4d = 77) and "97" to ResendAnswer. IsDefined then rejects numbers that fit in a
            // byte but name no member, such as "12".
            if (Enum.TryParse<CommandType>(cmd.Request.Substring(0, 2), out CommandType cmdType) && Enum.IsDefined(typeof(CommandType), cmdType))
            {
                // Resend returns the stored answer unchanged and does not overwrite it.
                if (cmdType == CommandType.ResendAnswer) return _lastResponse;
                _lastResponse = _readerService.GetAnswer(cmdType, cmd.Request);
                return _lastResponse;
            }
            else return new Answer();
        }
    }
}
