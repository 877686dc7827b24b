/*
 * Declares the reader operations ReaderController calls: asynchronous tag reading and status
 * checks, and a synchronous GetAnswer that receives the parsed command along with the full request
 * text.
 */
using GardeLia.Models;

namespace GardeLia.Services
{
    public interface IReaderService
    {
        Task<TagsAnswer> ReadTagsAsync();
        Task<bool> CheckStatusAsync();
        Answer GetAnswer(CommandType cmd, string request);
    }
}
