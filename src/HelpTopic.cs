using System.Windows.Forms;

namespace MixShot
{
    // One item of the in-application help, found by its `Id`.
    internal sealed class HelpTopic
    {
        /// <summary>
        /// This is the key a topic is looked up by.
        /// </summary>
        public string Id;
        public string Title;
        public string Body;
        /// <summary>
        /// The values are stored exactly as given, with no checks for null.
        /// </summary>
        public HelpTopic(string id, string title, string body) { Id = id; Title = title; Body = body; }
    }
}
