/*
 * Tracks which NorvanexContainer is current and keeps a list of every container registered through
 * SetCurrent, with one lock guarding both. The interface versions of SetCurrent and Remove pass
 * NorvanexContainer instances to the typed versions. Any other container type goes into a separate
 * override slot, which the interface's Current returns only when no typed current is set.
 * IsAvailable reflects only the typed current.
 */
#nullable disable
using Deku.Services;
using Norvanex.Pages;

namespace Norvanex.Services
{
    public class ElectronDekuContainerLocator : IDekuContainerLocator
    {
        private NorvanexContainer _current;
        private readonly object _lock = new();
        private readonly List<NorvanexContainer> _allContainers = new();

        public NorvanexContainer Current => _current;

        Deku.Services.IDekuContainer IDekuContainerLocator.Current => _current ?? _overrideContainer;
        public bool IsAvailable => _current != null;

        public IReadOnlyList<NorvanexContainer> AllContainers
        {
            get
            {
                lock (_lock)
                {
                    // Returns a copy, so callers can iterate it without holding the lock.
                    return _allContainers.ToList();
                }
            }
        }

        public void SetCurrent(NorvanexContainer container)
        {
            lock (_lock)
            {
                _current = container;
                // The Contains check keeps duplicates out of the list; setting an already-known
                // container again only changes _current.
                if (!_allContainers.Contains(container))
                {
                    _allContainers.Add(container);
                }
            }
        }

        private Deku.Services.IDekuContainer _overrideContainer;

        void IDekuContainerLocator.SetCurrent(Deku.Services.IDekuContainer container)
        {
            if (container is NorvanexContainer electronContainer)
                SetCurrent(electronContainer);
            else
                _overrideContainer = container;
        }

        public void Remove(NorvanexContainer container)
        {
            lock (_lock)
            {
                _allContainers.Remove(container);
                // Removing the current container also clears _current, so Current never points to
                // a container that is no longer listed.
                if (_current == container)
                {
                    _current = null;
                }
            }
        }

        void IDekuContainerLocator.Remove(Deku.Services.IDekuContainer container)
        {
            if (container is NorvanexContainer electronContainer)
                Remove(electronContainer);
            else if (_overrideContainer == container)
                _overrideContainer = null;
        }
    }
}
