// Stand-in for the profile agent runner: the outside automation that drives a profile's
// multi-login browser with its own scripts (here, restoring a Flow project's title). That engine
// is not part of this source and is not rebuilt: this plain stand-in only keeps each request, so
// the program's code runs and a test can see what it asked for.
using System.Collections.Generic;

namespace DordaNo
{
    public static class ProfileAgentRunner
    {
        public sealed class TitleAgentRequest
        {
            public string ProfileFolder;
            public string ProfileId;
            public string TitleExpression;
            public string ProjectIdExpression;
            public bool Wait;
        }

        /// <summary>Stand-in member: the title-agent requests received so far.</summary>
        public static readonly List<TitleAgentRequest> TitleAgentRequests = new List<TitleAgentRequest>();

        /// <summary>
        /// Asks the agent to set the project's title in the profile's browser. The stand-in keeps
        /// the request and reports that no agent ran.
        /// </summary>
        public static bool RunProjectTitleAgent(string profileFolder, object multiLoginBrowser, object site, object accessProfile, object config, string profileId, string titleExpression, string projectIdExpression, bool wait)
        {
            lock (TitleAgentRequests)
            {
                TitleAgentRequests.Add(new TitleAgentRequest { ProfileFolder = profileFolder, ProfileId = profileId, TitleExpression = titleExpression, ProjectIdExpression = projectIdExpression, Wait = wait });
            }
            return false;
        }
    }
}
