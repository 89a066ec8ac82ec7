/*
 * Builds filter lists and transition elements from dynamic JSON objects for the element factory.
 * Filter entries go one by one to the filter factory, and the transition pulls its provider and
 * shader from the system resource loader.
 */
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using ValtaTo.Command.Loaders;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Filters;
using ValtaTo.Core.Transitions;

namespace ValtaTo.Command.Parser
{
    public partial class ElementFactory
    {
        /// <summary>
        /// Returns null when the JSON has no "filters" key, but an empty list when the array is
        /// present and empty.
        /// </summary>
        private List<T>? ParseFilters<T>(dynamic jsonElement) where T : Filter
        {
            if (!jsonElement.ContainsKey("filters")) return null;
            var filters = new List<T>();
            foreach (var jObject in jsonElement.filters)
            {
                // Entries for which the factory returns null or a filter other than T are dropped,
                // so the result may be shorter than the JSON array.
                var filter = _filterFactory.GetFilter(jObject) as T;
                if (filter != null)
                {
                    filters.Add(filter);
                }
            }

            return filters;
        }

        private TransitionElement ParseTransition(dynamic jsonElement)
        {
            string layerId = jsonElement.layerId;
            long from = jsonElement.from;
            long to = jsonElement.to;

            dynamic fromDetails = jsonElement.fromDetails;
            dynamic toDetails = jsonElement.toDetails;

            // The transition provider is sized from the current video width, height and frame
            // rate, and the shader is looked up by the JSON "name" string and cast to Shader.
            var element = new TransitionElement(layerId, from, to, _systemResourceLoader.RequestTransitionProvider(_videoSettings.Width, _videoSettings.Height, _videoSettings.Fps).Value, (Shader)_systemResourceLoader.ShaderLibrary.Request((string)jsonElement.name))
            {
                // Both ends are parsed by the same helper, from "fromDetails" and "toDetails"
                // respectively.
                FromResource = ParseTransitionResource(fromDetails),
                ToResource = ParseTransitionResource(toDetails)
            };

            return element;
        }
    }
}
