using GardeLia.Models;
using GardeLia.RFID;
using System.Text;

namespace GardeLia.Services;

public class ReaderService : IReaderService
{
    readonly ISettingsService _settingsService;
    readonly ILogger<ReaderService> _logger;
    readonly Random _random = new();

    IReader? _reader;
    WorkMode _currentMode;
    string _currentPort;
    public static Dictionary<string, string> uhfTags = new Dictionary<string, string>();
    public ReaderService(ISettingsService settingsService, ILogger<ReaderService> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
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
                        if (req.Length < 3) return null;

                        const string author = "82";
                        bool b = req[2] == '1';
                        bool allIsZero = req.Length == 3;
                        string[] targets = allIsZero ? Array.Empty<string>() : ExtractTargets(req);

                        var sb = new StringBuilder();
                        int index = 0;
                        try
                        {

                            List<MReaderLib.Services.Reader.Uid> uids = _reader.ReadAll();

                            _logger.LogInformation($"{uids.Count} tags found.");
                            if (!uids.Any())
                            {
                                var answer1 = new Answer()
                                {
                                    SendResult = author + "00"
                                };
                                return answer1;
                            }

                            for (int i = 0; i < uids.Count; i++)
                            {
                                var uid = uids[i];
                                string t = uid.AsHex();

                                string t2 = t;
                                if (!allIsZero)
                                {
                                    if(uid.TagType == MReaderLib.Services.Reader.TagType.UHF && uhfTags.ContainsKey(t))
                                    {
                                        t2 = uhfTags[t];
                                        if (!targets.Contains(t2))
                                            continue;
                                    }
                                    else if(!targets.Contains(uid.AsHex()))
                                        continue;
                                }

                                _reader.SetEas(uid, b);

                                bool res = _reader.GetProtect(uid);
                                if (res == b)
                                {
                                    index++;
                                    string item = index.ToString("00");
                                    sb.Append($"UI{item}{t2}");
                                }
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
                            SendResult = author + index.ToString("00") + sb?.ToString()
                        };
                        _logger.LogInformation($"Read: {answer}");
                        return answer;
                    }
                case CommandType.ReadTagData:
                    {
                        var sb = new StringBuilder();
                        const string author = "80";
                        int index = 0;
                        try
                        {
                            bool allCards = req.Length > 2 && req[2] == '1';
                            List<MReaderLib.Services.Reader.Uid> uids = _reader.ReadAll();

                            _logger.LogInformation($"{uids.Count} tags found.");
                            if (uids.Count == 0)
                            {
                                var answer1 = new Answer()
                                {
                                    SendResult = author + "00"
                                };
                                return answer1;
                            }

                            if (!allCards)
                            {
                                uids = new List<MReaderLib.Services.Reader.Uid>() { uids.First() };
                            }
                            for (int i = 0; i < uids.Count; i++)
                            {
                                var uid = uids[i];
                                string uids_ = uid.AsHex();
                                _reader.Protect(uid);

                                string aprot = _reader.GetProtect(uid) ? "1" : "0";

                                index++;
                                string item = index.ToString("00");
                                sb.Append($"UI{item}{uids_.PadRight(16, ' ')}SI{item}|SS{item}{aprot}TU{item}0PR{item}00PN{item}00SL{item}|");
                            }
                        }
                        catch (Exception e)
                        {
                            _reader.SoundErr();
                            _logger.LogError("Device returned an error " + e.Message);
                            var answer1 = new Answer()
                            {
                                SendResult = author + "00"
                            };
                            return answer1;
                        }
                        var answer = new Answer()
                        {
                            SendResult = author + index.ToString("00") + sb?.ToString()
                        };
                        _logger.LogInformation($"ReadInfo: {answer}");
                        return answer;
                    }
                case CommandType.ChangeAlarmMode:
                    {
                        var mode = ProtectionMode.DontTouch;
                        const string author = "76";
                        if (req.Length > 2)
                        {
                            mode = (ProtectionMode)byte.Parse(req.Substring(2, 1));
                        }
                        if (!Enum.IsDefined(typeof(ProtectionMode), mode))
                        {
                            _logger.LogWarning("Unknown mode " + mode);
                            mode = ProtectionMode.DontTouch;
                        }
                        _logger.LogInformation("Set mode " + mode);
                        return new Answer()
                        {
                            SendResult = author + "Y"
                        };
                    }
                case CommandType.ReadTagId:
                    {
                        var sb = new StringBuilder();
                        const string author = "78";
                        int index = 0;
                        try
                        {
                            bool allCards = req.Length > 2 && req[2] == '1';
                            List<MReaderLib.Services.Reader.Uid> uids = _reader.ReadAll();

                            _logger.LogInformation($"{uids.Count} tags found.");
                            if (!uids.Any())
                            {
                                var answer1 = new Answer()
                                {
                                    SendResult = author + "00"
                                };
                                return answer1;
                            }

                            if (!allCards)
                            {
                                uids = new List<MReaderLib.Services.Reader.Uid>() { uids.First() };
                            }
                            for (int i = 0; i < uids.Count; i++)
                            {
                                var uid = uids[i];
                                string uids_ = uid.AsHex();
                                if (uid.TagType != MReaderLib.Services.Reader.TagType.ISO14443A)
                                    _reader.Protect(uid);

                                string aapss = uid.TagType == MReaderLib.Services.Reader.TagType.ISO14443A ? "0" : _reader.GetProtect(uid) ? "1" : "0";

                                index++;
                                string item = index.ToString("00");
                                if (uids_.Length > 16)
                                {
                                    string uuid = uids_.Substring(uids_.Length - 16, 16);
                                    sb.Append($"UI{item}{uuid}SI{item}{uids_}|SS{item}{aapss}");
                                    lock (uhfTags)
                                        uhfTags[uids_] = uuid;
                                }
                                else
                                    sb.Append($"UI{item}{uids_.PadRight(16, ' ')}SI{item}{uids_}|SS{item}{aapss}");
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
                            SendResult = author + index.ToString("00") + sb?.ToString()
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
