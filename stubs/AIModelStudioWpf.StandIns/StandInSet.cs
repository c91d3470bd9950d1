// Stand-in infrastructure: starts the stand-ins together and names their addresses, which the
// prompt stand-in writes into the bundle it serves.
using System.Collections.Generic;

namespace AIModelStudioWpf.StandIns
{
    public sealed class StandInSet
    {
        /// <summary>Each stand-in's name and its base address.</summary>
        public readonly Dictionary<string, string> Addresses = new Dictionary<string, string>();
        public AccountService Account;
        public AiService Ai;
        public VideoService Video;
        public UpdateServer Update;
        public PromptService Prompt;

        /// <summary>
        /// Starts every stand-in. The prompt stand-in starts last, so that the bundle it serves
        /// can point at the others.
        /// </summary>
        public static StandInSet Start()
        {
            StandInSet set = new StandInSet();
            set.Account = set.Add("account", new AccountService());
            set.Ai = set.Add("ai", new AiService(set.Account));
            set.Update = set.Add("update", new UpdateServer());
            set.Video = set.Add("video", new VideoService(set.Account));
            set.Prompt = set.Add("prompt", new PromptService(set.Addresses));
            return set;
        }

        private T Add<T>(string name, T server) where T : StandInServer
        {
            server.Start();
            Addresses[name] = server.BaseUrl;
            return server;
        }
    }
}
