using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    /// <summary>
    /// The Flow workspace that App+ tools return to, and the script that hands it the App+ tool
    /// list.
    /// </summary>
    public static class AppPlusToolInjector
    {
        public static WorkspaceSite FindFlowSite(AppConfig cfg)
        {
            if (cfg == null || cfg.Sites == null) return null;
            return cfg.Sites.Find(s => s != null && s.Id == "flow");
        }

        public static string BuildInjectJs(AppConfig cfg)
        {
            string tools = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(cfg != null && cfg.AppPlusTools != null ? cfg.AppPlusTools : new List<AppPlusToolItem>());
            return "window.__jarvisAppPlusTools=" + tools + ";if(typeof updateToolsFromHost==='function'){updateToolsFromHost(window.__jarvisAppPlusTools);}";
        }
    }

    /// <summary>
    /// The Kie code-generator workspace: a site holding the "flow_kie_1" account.
    /// </summary>
    public static class CodeGenerWorkspace
    {
        public const string WorkspaceTitle = "Kie Code Generator";

        public static WorkspaceSite FindKieSite(AppConfig cfg)
        {
            if (cfg == null || cfg.Sites == null) return null;
            return cfg.Sites.Find(s => s != null && s.Profiles != null && s.Profiles.Exists(p => p.Id == "flow_kie_1"));
        }

        /// <summary>Re-runs the page's native bridge setup once the workspace is shown again.</summary>
        public static string BuildInjectJs()
        {
            return "if(typeof initNativeBridge==='function'){initNativeBridge();}";
        }
    }

    /// <summary>
    /// Keeps Gemini canvas pages free of their share controls, as the popup and context-menu
    /// guards keep share links out.
    /// </summary>
    public static class CanvasHelper
    {
        private const string CleanerScript = @"(function(){
  if (window.__jarvisCanvasCleaner) return;
  window.__jarvisCanvasCleaner = true;
  function clean(){
    try {
      var els = document.querySelectorAll('[aria-label*=""Share"" i],[aria-label*=""Bagikan"" i],[data-test-id*=""share"" i]');
      for (var i = 0; i < els.length; i++) els[i].style.display = 'none';
    } catch(e) {}
  }
  document.addEventListener('DOMContentLoaded', clean);
  new MutationObserver(clean).observe(document.documentElement, { childList: true, subtree: true });
})();";

        public static async Task AttachCleanerAsync(WebView2 wv)
        {
            if (wv == null || wv.CoreWebView2 == null) return;
            await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(CleanerScript);
        }
    }
}
