/*
 * Routes MelonLoader lifecycle callbacks to one Engine, which is created and initialized first,
 * builds its menu on late initialization, updates every frame, and shuts down on quit or
 * deinitialization.
 */
using MelonLoader;

namespace RealView
{
    public sealed class RealViewMod : MelonMod
    {
        public const string Version = "1.3.0";

        private Engine _engine;

        public override void OnInitializeMelon()
        {
            RealView.Game.Log.Init(LoggerInstance);
            _engine = new Engine(HarmonyInstance);
            _engine.Initialize();
        }

        public override void OnLateInitializeMelon()
        {
            _engine?.BuildMenu();
        }

        public override void OnUpdate()
        {
            _engine?.Update();
        }

        public override void OnApplicationQuit()
        {
            _engine?.Shutdown();
        }

        /// <summary>
        /// Shutdown is called from both this callback and OnApplicationQuit, so it may run twice.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            _engine?.Shutdown();
        }
    }
}
