/*
 * Keeps two dictionaries in step so an object can be found by its string id and an id by its
 * object, with one id per object and one object per id. Every add, delete and replace updates both
 * maps, while lookups read only one of them. Keys use the default equality of string and TObject.
 */
using System;
using System.Collections.Generic;

namespace Shared.Client.Types
{
    public class BiDirectionalDictionary<TObject> : IDisposable
    {
        private readonly Dictionary<string, TObject> _idToTObject;
        private readonly Dictionary<TObject, string> _tObjectToId;

        public BiDirectionalDictionary()
        {
            _idToTObject = new Dictionary<string, TObject>();
            _tObjectToId = new Dictionary<TObject, string>();
        }

        public void Dispose()
        {
            Clear();
        }

        public void Clear()
        {
            _idToTObject.Clear();
            _tObjectToId.Clear();
        }

        /// <summary>
        /// For an unknown id, sets tobject to default and returns false; a null id makes
        /// ContainsKey throw.
        /// </summary>
        public bool GetObjectFromId(string id, out TObject tobject)
        {
            tobject = default;
            if (_idToTObject.ContainsKey(id))
            {
                tobject = _idToTObject[id];
                return true;
            }
            return false;
        }

        public bool GetIdFromObject(TObject tobject, out string id)
        {
            id = null;
            if (_tObjectToId.ContainsKey(tobject))
            {
                id = _tObjectToId[tobject];
                return true;
            }
            return false;
        }

        /// <summary>
        /// An id that is already known is ignored without error. If the object is already mapped
        /// under another id, the first Add throws before the id map changes, so the two maps stay
        /// in step.
        /// </summary>
        public void AddObject(TObject tobject, string id)
        {
            lock (_idToTObject)
            {
                if (IdExists(id))
                    return;
                _tObjectToId.Add(tobject, id);
                _idToTObject.Add(id, tobject);
            }
        }

        /// <summary>
        /// Reads the id first so the matching entry in the other map can be removed; unknown
        /// objects are ignored.
        /// </summary>
        public void DeleteObject(TObject tobject)
        {
            if (_tObjectToId.ContainsKey(tobject))
            {
                var id = _tObjectToId[tobject];
                _idToTObject.Remove(id);
                _tObjectToId.Remove(tobject);
            }
        }

        public void DeleteObject(string id)
        {
            if (_idToTObject.ContainsKey(id))
            {
                var tobject = _idToTObject[id];
                _idToTObject.Remove(id);
                _tObjectToId.Remove(tobject);
            }
        }

        /// <summary>
        /// The id must already exist, or the indexer throws KeyNotFoundException before anything
        /// changes. The old object's reverse entry is dropped before the new pair is added.
        /// </summary>
        public void ReplaceObject(TObject tobject, string id)
        {
            var replacedObject = _idToTObject[id];
            _idToTObject.Remove(id);
            _tObjectToId.Remove(replacedObject);
            _idToTObject.Add(id, tobject);
            _tObjectToId.Add(tobject, id);
        }

        public bool IdExists(string id)
        {
            return (_idToTObject.ContainsKey(id));
        }

        public bool ObjectExists(TObject tobject)
        {
            return (_tObjectToId.ContainsKey(tobject));
        }
    }
}
