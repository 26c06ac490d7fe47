/*
 * Provides a two-way lookup between event IDs and event names, kept in two dictionaries that put
 * updates together, so each ID maps to one name and each name back to one ID. Lookups return an
 * empty string instead of throwing when the key is absent. Count and enumeration reflect the
 * ID-to-name dictionary, while CopyTo and SyncRoot throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DebugInfoBackend
{
    public class MappingTable : ICollection
    {
        private Dictionary<string, string> _IDToUIEvent;
        private Dictionary<string, string> _UIEventToID;

        public MappingTable()
        {
            _IDToUIEvent = new Dictionary<string, string>();
            _UIEventToID = new Dictionary<string, string>();
        }

        public void put(string id, string uiEvent)
        {
            // Both checks run before either Add, so a rejected call leaves the two dictionaries
            // unchanged and still mirrored.
            if (_IDToUIEvent.ContainsKey(id))
            {
                throw new ArgumentException("Key is already contained in the MappingTable");
            }
            if (_UIEventToID.ContainsKey(uiEvent))
            {

                throw new ArgumentException("Value is already contained in the MappingTable");
            }
            _IDToUIEvent.Add(id, uiEvent);
            _UIEventToID.Add(uiEvent, id);
        }

        public string getByID(string id)
        {
            if (_IDToUIEvent.TryGetValue(id, out string uiEventValue))
            {
                return uiEventValue;
            }
            return "";
        }

        public string getByUIEvent(string uiEvent)
        {
            if (_UIEventToID.TryGetValue(uiEvent, out string idValue))
            {
                return idValue;
            }
            return "";
        }

        public int Count => _IDToUIEvent.Count;


        public object SyncRoot => throw new NotImplementedException();

        public bool IsSynchronized => false;

        public void CopyTo(Array array, int index)
        {
            throw new InvalidOperationException("This Method is not valid for this implementation");
        }

        public IEnumerator GetEnumerator()
        {
            // Enumeration yields KeyValuePair<string, string> items with the ID as Key and the
            // event name as Value.
            return _IDToUIEvent.GetEnumerator();
        }
    }


}
