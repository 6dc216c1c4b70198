// Stand-in for the BepInEx mod loader (a host, not served here): plugin attribute, base class and a console log.
using System;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected readonly Logging.ManualLogSource Logger;

        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogError(object data) => Console.WriteLine($"[Error: {sourceName}] {data}");
    }
}
