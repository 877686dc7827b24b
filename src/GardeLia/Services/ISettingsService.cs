/*
 * Declares the get and save pair that SettingsController calls for the application settings.
 */
using GardeLia.Models;

namespace GardeLia.Services
{
    public interface ISettingsService
    {
        Settings GetSettings();
        void SaveSettings(Settings settings);
    }
}
