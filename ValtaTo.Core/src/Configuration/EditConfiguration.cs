/*
 * Holds the video and audio settings together with the edit's layers and timed elements, and
 * answers which elements are active at a given moment. Setting Elements also sets Duration to the
 * latest end time among them.
 */
using ValtaTo.Core.Elements;
using ValtaTo.Core.Elements.Image;
using ValtaTo.Core.Layers;
using ValtaTo.Core.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaTo.Core.Configuration
{
    public class EditConfiguration
    {
        public VideoSettings Video { get; private set; }
        public AudioSettings Audio { get; private set; }
        public long Duration { get; private set; }
        public IList<Layer> Layers 
        {
            set
            {
                // Layers are keyed by Id. A duplicate Id makes Dictionary.Add throw, and assigning
                // a new list discards all earlier layers.
                _layers = new Dictionary<string, Layer>(value.Count);

                foreach (Layer layer in value)
                {
                    _layers.Add(layer.Id, layer);
                }
            }
        }

        public IList<Element> Elements
        {
            set
            {
                _elements = value;

                // Max throws InvalidOperationException on an empty list.
                Duration = value.Max(x => x.To);
            }
        }

        private IDictionary<string, Layer> _layers;
        private IList<Element> _elements;

        public EditConfiguration(VideoSettings videoSettings, AudioSettings audioSettings)
        {
            Video = videoSettings;
            Audio = audioSettings;
            _layers = new Dictionary<string, Layer>();
            _elements = new List<Element>();
        }

        public Layer GetLayer(string id)
        {
            return _layers[id];
        }

        public IEnumerable<T> GetSortedElementsBetween<T>(TimeSpan timestamp) where T : Element
        {
            // Bounds are inclusive in milliseconds, so an element with From 0 and To 1000 matches
            // at both 0 and 1000 ms. The query is deferred and reads _elements when enumerated; an
            // element whose LayerId has no layer throws KeyNotFoundException at that point.
            IEnumerable<T> elements = _elements.Where(x => timestamp.TotalMilliseconds >= x.From && timestamp.TotalMilliseconds <= x.To && x is T)
                .OrderBy(x => _layers[x.LayerId].Order).Cast<T>();

            return elements;
        }

        public void FreeElement(Element element)
        {
            element.Dispose();
            _elements.Remove(element);
        }

        public void FreeRemainingElements<T>() where T : Element
        {
            // ToList copies the matches first, because FreeElement removes from the list being
            // iterated.
            foreach (T element in _elements.OfType<T>().ToList())
            {
                FreeElement(element);
            }
        }
    }
}
