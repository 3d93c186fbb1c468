using Deku.Services;
using System;

namespace Norvanex.Services
{
    /// <summary>
    /// Electron-specific implementation of IWindowTabManagerAccessor.
    /// Lazily resolves per-window TabManager from ElectronWindowManager using CircuitContext.
    /// </summary>
    public class ElectronWindowTabManagerAccessor : IWindowTabManagerAccessor
    {
        private readonly ElectronCircuitContext _circuitContext;
        private readonly ElectronWindowManager _windowManager;

        public ElectronWindowTabManagerAccessor(ElectronCircuitContext circuitContext, ElectronWindowManager windowManager)
        {
            _circuitContext = circuitContext;
            _windowManager = windowManager;
        }

        public IWindowTabManager WindowTabManager
        {
            get
            {
                // Circuit context must be initialized before using TabManager
                if (!_circuitContext.IsInitialized)
                {
                    return null;
                }

                // Lazy resolution: get TabManager from window manager based on circuit's window ID
                return _windowManager.GetWindowTabManager(_circuitContext.WindowId);
            }
        }

        public void SetWindowTabManager(IWindowTabManager windowTabManager)
        {
            // No-op for Electron: TabManager is resolved dynamically from window manager
            // In web scenario, this would assign a specific TabManager instance
        }
    }
}
