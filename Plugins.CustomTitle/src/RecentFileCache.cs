using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Collections.Generic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// The last answer for each window (process id), given back while the window keeps the title it
    /// had; a new title clears it.
    /// </summary>
    public class RecentFileCache
    {
        private readonly Dictionary<int, (string Title, DocumentInfo Document)> answers = new Dictionary<int, (string, DocumentInfo)>();

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            int processId = application.ProcessId.GetValueOrDefault();

            if (this.answers.TryGetValue(processId, out var answer))
            {
                if (answer.Title == application.WindowTitle)
                {
                    return answer.Document;
                }

                this.answers.Remove(processId);
            }

            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            this.answers[application.ProcessId.GetValueOrDefault()] = (application.WindowTitle, documentInfo);
        }

        /// <summary>
        /// An answer that the jump lists gave no file for is kept only once their retries are
        /// exceeded.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool jumpListFileRetryExceeded)
        {
            return jumpListFileRetryExceeded;
        }
    }
}
