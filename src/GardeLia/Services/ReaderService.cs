/*
 * Drives an RFID reader chosen from stored settings: an RRU9816 on the configured port in Main
 * mode, otherwise a DemoReader. Every public reader call first re-reads the settings and rebuilds
 * the reader if the mode or port changed. It then either returns tag data as objects or answers a
 * text command with a two-character code, a two-digit count and one "UI"-numbered block per
 * reported tag. ReadTagId stores long serials in the shared uhfTags map, so that WriteTagAlarm can
 * later match those tags by the shortened id the client was given.
 */
using GardeLia.Models;
using GardeLia.RFID;
using MReaderLib.Services.Reader;
using System.Text;

namespace GardeLia.Services;

public class ReaderService : IReaderService
{
    readonly ISettingsService _settingsService;
    readonly ILogger<ReaderService> _logger;
    readonly Random _random = new();

    /// <summary>
    /// Holds the current reader and the mode and port it was built with;
    /// CheckAndReinitializeIfNeeded compares these two values against fresh settings to decide
    /// whether to rebuild.
    /// </summary>
    IReader? _reader;
    WorkMode _currentMode;
    string _currentPort;
    /// <summary>
    /// Static, so it survives across instances: Program registers this service as scoped, which
    /// creates a new one per request. Each key is a full hex serial longer than 16 characters, and
    /// its value is that serial's last 16 characters.
    /// </summary>
    public static Dictionary<string, string> uhfTags = new Dictionary<string, string>();
    public ReaderService(ISettingsService settingsService, ILogger<ReaderService> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
        // The reader is built eagerly, so simply constructing the service already creates a reader
        // for the configured mode and port.
        InitializeReader();
    }

    private void InitializeReader()
    {
        var settings = _settingsService.GetSettings();
        _currentMode = settings.Mode;
        _currentPort = settings.ReaderPort;

        // Диспоузим старый ридер, если есть
        if (_reader != null)
        {
            _reader.Dispose();
            _reader = null;
        }

        // Any mode other than WorkMode.Main falls back to the demo reader.
        _reader = settings.Mode switch
        {
            WorkMode.Main => new RRU9816(settings.ReaderPort),
            _ => new DemoReader()
        };

        _logger.LogInformation($"Reader initialized: Mode={settings.Mode}, Port={settings.ReaderPort}");
    }

    private void CheckAndReinitializeIfNeeded()
    {
        var settings = _settingsService.GetSettings();

        // Проверяем, изменились ли настройки, влияющие на инициализацию ридера
        if (_currentMode != settings.Mode || _currentPort != settings.ReaderPort)
        {
            _logger.LogInformation("Settings changed. Reinitializing reader...");
            InitializeReader();
        }
    }

    /// <summary>
    /// Reads every tag in range, then queries DM info and the protect flag for each UID in turn. It
    /// returns null if the reader is missing, if ReadAll gives null or if any step throws, so one
    /// failing tag discards the whole list.
    /// </summary>
    public async Task<TagsAnswer?> ReadTagsAsync()
    {
        try
        {
            CheckAndReinitializeIfNeeded();

            if (_reader == null)
            {
                _logger.LogWarning("Reader is null");
                return null;
            }

            var uids = _reader.ReadAll();
            if (uids == null) return null;

            var tags = new List<TagData>();
            foreach (var uid in uids)
            {
                var dmInfo = _reader.GetDm(uid);
                var protect = _reader.GetProtect(uid);

                tags.Add(new TagData(uid, dmInfo, protect));
            }

            return new TagsAnswer { tags = tags };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading tags");
            return null;
        }
    }

    /// <summary>
    /// Проверка статуса ридера (проверка подключения)
    /// </summary>
    public async Task<bool> CheckStatusAsync()
    {
        try
        {
            CheckAndReinitializeIfNeeded();

            if (_reader == null)
                return false;

            return _reader.IsConnected();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking status");
            return false;
        }
    }

    public string GetModeName()
    {
        var settings = _settingsService.GetSettings();
        return settings.Mode == WorkMode.Main ? "Основной" : "Демо";
    }

    /// <summary>
    /// Answers one text command, where req[2] carries the command's flag and, for WriteTagAlarm,
    /// target ids follow from index 3. Command types without a case return null, and an exception
    /// that escapes a case is logged and also yields null.
    /// </summary>
    public Answer? GetAnswer(CommandType cmd, string req)
    {
        try
        {
            CheckAndReinitializeIfNeeded();
            if (_reader == null)
            {
                _logger.LogWarning("Reader is null");
                return null;
            }

            switch (cmd)
            {
                case CommandType.WriteTagAlarm:
                    {
                        // A request shorter than three characters has no flag, so there is nothing
                        // to act on.
                        if (req.Length < 3) return null;

                        const string answerCode = "82";
                        // '1' switches EAS on; any other character switches it off.
                        bool eas = req[2] == '1';
                        // A request of exactly three characters carries no target list and applies
                        // to every tag read; for example, a three-character request ending in '1'
                        // turns EAS on for all of them.
                        bool allTags = req.Length == 3;
                        string[] targets = allTags ? Array.Empty<string>() : ExtractTargets(req);

                        var sb = new StringBuilder();
                        int index = 0;
                        try
                        {

                            List<Uid> uids = _reader.ReadAll();

                            _logger.LogInformation($"{uids.Count} tags found.");
                            if (!uids.Any())
                            {
                                return new Answer()
                                {
                                    SendResult = answerCode + "00"
                                };
                            }

                            for (int i = 0; i < uids.Count; i++)
                            {
                                var uid = uids[i];
                                string serial = uid.AsHex();

                                string id = serial;
                                if (!allTags)
                                {
                                    // A UHF tag already seen by ReadTagId is matched by its
                                    // shortened 16-character id, which is also the id written into
                                    // the answer. Every other tag is matched by its full hex
                                    // serial.
                                    if(uid.TagType == TagType.UHF && uhfTags.ContainsKey(serial))
                                    {
                                        id = uhfTags[serial];
                                        if (!targets.Contains(id))
                                            continue;
                                    }
                                    else if(!targets.Contains(uid.AsHex()))
                                        continue;
                                }

                                _reader.SetEas(uid, eas);

                                // The write is confirmed by reading the flag back; a tag whose
                                // flag still differs is skipped silently and is not counted.
                                bool res = _reader.GetProtect(uid);
                                if (res == eas)
                                {
                                    index++;
                                    // Only confirmed tags are numbered, so two successes produce
                                    // "UI01<id>UI02<id>" and the total "02".
                                    string item = index.ToString("00");
                                    sb.Append($"UI{item}{id}");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A device error inside the loop sounds the reader's error signal and
                            // returns null, even when some tags were already changed.
                            _reader.SoundErr();
                            _logger.LogError("Device returned an error " + e.Message);
                            return null;
                        }
                        var answer = new Answer()
                        {
                            SendResult = answerCode + index.ToString("00") + sb.ToString()
                        };
                        _logger.LogInformation($"Read: {answer}");
                        return answer;
                    }
                case CommandType.ReadTagData:
                    {
                        var sb = new StringBuilder();
                        const string answerCode = "80";
                        int index = 0;
                        try
                        {
                            // All tags are reported only when index 2 holds '1'; in every other
                            // case, including a two-character request, only the first tag read is
                            // reported.
                            bool allCards = req.Length > 2 && req[2] == '1';
                            List<Uid> uids = _reader.ReadAll();

                            _logger.LogInformation($"{uids.Count} tags found.");
                            if (uids.Count == 0)
                            {
                                return new Answer()
                                {
                                    SendResult = answerCode + "00"
                                };
                            }

                            if (!allCards)
                            {
                                uids = new List<Uid>() { uids.First() };
                            }
                            for (int i = 0; i < uids.Count; i++)
                            {
                                var uid = uids[i];
                                string serial = uid.AsHex();
                                _reader.Protect(uid);

                                // The flag is read after Protect has been called, so SS reflects
                                // the tag's state after that call.
                                string protect = _reader.GetProtect(uid) ? "1" : "0";

                                index++;
                                string item = index.ToString("00");
                                // Every tag gets the same block shape: the serial padded with
                                // spaces to 16 characters, empty SI and SL fields, its flag in SS,
                                // and constant TU, PR and PN values.
                                sb.Append($"UI{item}{serial.PadRight(16, ' ')}SI{item}|SS{item}{protect}TU{item}0PR{item}00PN{item}00SL{item}|");
                            }
                        }
                        catch (Exception e)
                        {
                            // Unlike the other commands, a device error here still produces an
                            // answer with count 00 rather than null.
                            _reader.SoundErr();
                            _logger.LogError("Device returned an error " + e.Message);
                            return new Answer()
                            {
                                SendResult = answerCode + "00"
                            };
                        }
                        var answer = new Answer()
                        {
                            SendResult = answerCode + index.ToString("00") + sb.ToString()
                        };
                        _logger.LogInformation($"ReadInfo: {answer}");
                        return answer;
                    }
                case CommandType.ChangeAlarmMode:
                    {
                        var mode = ProtectionMode.DontTouch;
                        const string answerCode = "76";
                        if (req.Length > 2)
                        {
                            // Only the single character at index 2 is parsed; a non-digit makes
                            // byte.Parse throw, and the outer catch then returns null.
                            mode = (ProtectionMode)byte.Parse(req.Substring(2, 1));
                        }
                        // A digit that has no matching ProtectionMode member is replaced by
                        // DontTouch.
                        if (!Enum.IsDefined(typeof(ProtectionMode), mode))
                        {
                            _logger.LogWarning("Unknown mode " + mode);
                            mode = ProtectionMode.DontTouch;
                        }
                        _logger.LogInformation("Set mode " + mode);
                        // The reply is identical for every mode that gets this far.
                        return new Answer()
                        {
                            SendResult = answerCode + "Y"
                        };
                    }
                case CommandType.ReadTagId:
                    {
                        var sb = new StringBuilder();
                        const string answerCode = "78";
                        int index = 0;
                        try
                        {
                            bool allCards = req.Length > 2 && req[2] == '1';
                            List<Uid> uids = _reader.ReadAll();

                            _logger.LogInformation($"{uids.Count} tags found.");
                            if (!uids.Any())
                            {
                                return new Answer()
                                {
                                    SendResult = answerCode + "00"
                                };
                            }

                            if (!allCards)
                            {
                                uids = new List<Uid>() { uids.First() };
                            }
                            for (int i = 0; i < uids.Count; i++)
                            {
                                var uid = uids[i];
                                string serial = uid.AsHex();
                                // ISO14443A tags skip Protect and always report 0 as their flag.
                                if (uid.TagType != TagType.ISO14443A)
                                    _reader.Protect(uid);

                                string protect = uid.TagType == TagType.ISO14443A ? "0" : _reader.GetProtect(uid) ? "1" : "0";

                                index++;
                                string item = index.ToString("00");
                                // A serial longer than 16 characters is reported by its last 16
                                // characters in UI and in full in SI; for a 24-character serial,
                                // UI keeps characters 8 to 23. Shorter serials are padded with
                                // spaces to 16.
                                if (serial.Length > 16)
                                {
                                    string id = serial.Substring(serial.Length - 16, 16);
                                    sb.Append($"UI{item}{id}SI{item}{serial}|SS{item}{protect}");
                                    // The lock serialises writes to the static map between
                                    // concurrent requests.
                                    lock (uhfTags)
                                        uhfTags[serial] = id;
                                }
                                else
                                    sb.Append($"UI{item}{serial.PadRight(16, ' ')}SI{item}{serial}|SS{item}{protect}");
                            }
                        }
                        catch (Exception e)
                        {
                            _reader.SoundErr();
                            _logger.LogError("Device returned an error " + e.Message);
                            return null;
                        }
                        var answer = new Answer()
                        {
                            SendResult = answerCode + index.ToString("00") + sb.ToString()
                        };
                        _logger.LogInformation($"Read: {answer}");
                        return answer;
                    }
            }
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting command answer");
            return null;
        }
    }

    /// <summary>
    /// Takes the text after index 3, splits it on "UI" and keeps 16 characters following the
    /// two-digit item number in each piece, mirroring the blocks in answers. For example, "01" plus
    /// a 16-character id yields that id; pieces shorter than 18 characters are dropped.
    /// </summary>
    private static string[] ExtractTargets(string req)
    {
        return req.Substring(3, req.Length - 3).
               Split(new[] { "UI" }, StringSplitOptions.RemoveEmptyEntries).
               Where(val => val.Length >= 18).
               Select(val => val.Substring(2, 16)).
               ToArray();
    }
}

public class Answer
{
    public string SendResult { set; get; }
}

public class TagsAnswer
{
    public List<TagData> tags { get; set; }
}
