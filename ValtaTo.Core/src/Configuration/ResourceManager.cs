/*
 * Owns the edit's resources by id and tracks which elements refer to each one. Link records an
 * element against its resource ids and Unlink removes it. When the last element linked to an id is
 * unlinked, that resource is disposed and dropped from the registry. Resources that were never
 * linked are released only by Dispose, which disposes each resource still registered.
 */
using ValtaTo.Core.Logger;
using ValtaTo.Core.Resources;
using ValtaTo.Core.Elements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaTo.Core.Configuration
{
    public class ResourceManager : IDisposable
    {
        public ResourceManager()
        {
            _resources = new Dictionary<string, Resource>();
            _resourceReferences = new Dictionary<string, List<Element>>();
        }

        public ResourceManager(IList<Resource> resources)
        {
           _resources = new Dictionary<string, Resource>(resources.Count);
           _resourceReferences = new Dictionary<string, List<Element>>();

            foreach (Resource resource in resources)
            {
                this.Add(resource.Id, resource);
            }
        }

        private IDictionary<string, Resource> _resources;
        private IDictionary<string, List<Element>> _resourceReferences;

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id and InvalidCastException when the stored
        /// resource is not a T.
        /// </summary>
        public T Get<T>(string key) where T : Resource => (T)_resources[key];

        public void Add(string key, Resource resource)
        {
            // Dictionary.Add throws on a duplicate key, so each id can be registered only once.
            _resources.Add(key, resource);
        }

        public bool Contains(string key) => _resources.ContainsKey(key);

        public void Dispose()
        {
            // The dictionaries are left filled after disposal.
            foreach (Resource resource in _resources.Values)
            {
                resource.Dispose();
            }
        }

        public void Link(Element element)
        {
            // An element implementing both interfaces is linked only through ResourceIds, and its
            // single ResourceId is ignored.
            if (element is IUsesMultipleResources multipleResourcesElement)
            {
                foreach (string resourceId in multipleResourcesElement.ResourceIds)
                {
                    AddLink(resourceId, element);
                }
            } 
            else if (element is IUsesResource resourceElement)
            {
                AddLink(resourceElement.ResourceId, element);
            }
        }

        public void Unlink(Element element)
        {
            if (element is IUsesMultipleResources multipleResourcesElement)
            {
                foreach (string resourceId in multipleResourcesElement.ResourceIds)
                {
                    RemoveLink(resourceId, element);
                }
            }
            else if (element is IUsesResource resourceElement)
            {
                RemoveLink(resourceElement.ResourceId, element);
            }
        }

        private void AddLink(string resourceId, Element element)
        {
            if (_resourceReferences.ContainsKey(resourceId))
            {
                // The same element may be added more than once. Each Link then needs its own
                // Unlink, because Remove takes out one occurrence.
                _resourceReferences[resourceId].Add(element);
            }
            else
            {
                _resourceReferences[resourceId] = new List<Element> { element };
            }
        }

        private void RemoveLink(string resourceId, Element element)
        {
            if (!_resourceReferences.ContainsKey(resourceId))
            {
                return;
            }

            List<Element> references = _resourceReferences[resourceId];

            if (references == null || references.Count == 0)
            {
                return;
            }

            references.Remove(element);

            // Example: two elements linked to one id keep the resource alive after the first
            // Unlink. The second Unlink empties the list and frees it.
            if (references.Count == 0)
            {
                _resourceReferences.Remove(resourceId);

                Resource resource = _resources[resourceId];
                resource.Dispose();
                _resources.Remove(resource.Id);

                Log.Debug($"Freeing resource {resourceId}");
            }
        }
    }
}
