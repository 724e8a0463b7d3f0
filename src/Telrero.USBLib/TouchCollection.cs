/*
 * Wraps a dictionary from int keys to queues of Touch objects. The field is readonly and the
 * property has no setter, so the dictionary itself is never replaced; its contents are changed
 * through the Collection property.
 */
using System.Collections.Generic;
using Telrero.USBLib;


namespace Telrero.USBLib
{
    public class TouchCollection
    {

        private readonly Dictionary<int, Queue<Touch>> collection;

        public TouchCollection()
        {
            collection = new Dictionary<int, Queue<Touch>>();
        }

        public Dictionary<int, Queue<Touch>> Collection
        {
            get
            {
                return collection;
            }
        }

    }
}
