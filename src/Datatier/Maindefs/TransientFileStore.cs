/*
 * Keeps a list of transient files keyed by Identifier; only the private list is serialized, and
 * the item lists and counts are computed from it. Deletion is either immediate removal or a soft
 * mark that hides a file from the visible views while lookups still see it.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MauiRouteApp.Datatier.Maindefs {
    
    public class TransientFileStore<TTransientFile> where TTransientFile : TransientFile, new()
    {
        [JsonProperty]
        private List<TTransientFile> _transientFiles = new List<TTransientFile>();

        public void Add(string identifier, TransientFileState state)
        {
            // Duplicate identifiers are ignored, including ones marked for deletion; the object
            // overload below adds without this check.
            if (Contains(identifier)) return;

            this._transientFiles.Add(new TTransientFile{
                Identifier = identifier,
                State = state
            });
        }
        public void Add(TTransientFile transientFile) => this._transientFiles.Add(transientFile);
        public void AddMany(List<string> identifiers, TransientFileState state)
        {
            foreach (var identifier in identifiers)
            {
                if (!Contains(identifier)) Add(identifier, state);
            }
        }
        public void AddMany(List<TTransientFile> transientFiles) { foreach (var transientFile in transientFiles) Add(transientFile); }
        public bool Contains(string identifier) => _transientFiles.Any(tf => tf.Identifier == identifier);

        public void Delete(string identifier) => Delete(this.Find(identifier));
        public void Delete(TTransientFile transientFile) { if (transientFile is null) return; this._transientFiles.Remove(transientFile); }
        /// <summary>
        /// Builds a new list without every match, so duplicates are all removed, unlike Delete,
        /// which removes one.
        /// </summary>
        public void DeleteMany(List<string> identifiers) => _transientFiles = _transientFiles.Where(tf => !identifiers.Contains(tf.Identifier)).ToList();
        public TTransientFile Find(string identifier) => _transientFiles.Find(tf => tf.Identifier == identifier);
        public int Foo => 1;

        /// <summary>
        /// Returns copies of the list, so changing them leaves the store unchanged, though the file
        /// objects are shared.
        /// </summary>
        [JsonIgnore] public List<TTransientFile> Items => _transientFiles.ToList();
        [JsonIgnore] public List<TTransientFile> VisibleItems => _transientFiles.Where(tf => !tf.IsPendingDelete).ToList();

        public void MarkForDelete(string identifier) => MarkForDelete(Find(identifier));
        public void MarkForDelete(TTransientFile transientFile) { if (transientFile is null) return; transientFile.IsPendingDelete = true; }

        public int VisibleCount => this._transientFiles.Count(tf => !tf.IsPendingDelete);

    }

}
