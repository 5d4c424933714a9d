/*
 * Keeps a set of artist groups in step with a ListModel of artists. It builds the groups once and
 * fills them from the current list, then applies each CollectionChanged notification to them. Each
 * artist goes to the group at ArtistGroup.GetGroupIndex, and it is added or removed only when that
 * group's OnFilter accepts it. Remove notifications carry object keys, so removal first loads the
 * artist through ModelFactory.
 */
using System;
using System.Collections.Generic;

namespace Selbevio.Data.Models {
    public class FilterOnceArtistGroups {

        private ListModel<Artist> base_model;
        private Predicate<Artist> filter;
        private ArtistGroup[] group_array;
        
        /// <summary>
        /// BuildGroups must run first, because Rebuild and the change handlers index group_array.
        /// Rebuild fills the groups before the handler is subscribed, so later notifications only
        /// apply changes.
        /// </summary>
        public FilterOnceArtistGroups(ListModel<Artist> list, Predicate<Artist> filter = null) {
            base_model = list;
            this.filter = filter;

            BuildGroups();
            InitializeFromBaseModel();
        }

        public List<ArtistGroup> Groups {
            get;
            private set;
        }

        private void BuildGroups() {
            Groups = ArtistGroup.BuildGroups(filter);
            
            // group_array maps a group index to its group for lookups by artist; a group whose
            // index is -1 gets no entry.
            group_array = new ArtistGroup[Groups.Count];
            foreach(ArtistGroup group in Groups) {
                int group_index = ArtistGroup.GetGroupIndex(group);
                
                if(group_index != -1) {
                    group_array[group_index] = group;
                }
            }
        }

        private void InitializeFromBaseModel() {
            Rebuild();
            base_model.CollectionChanged += OnBaseModelCollectionChanged;
        }

        private void Rebuild() {
            // Every group is cleared before re-adding, so a Reset starts from empty; enumerating
            // base_model yields only loaded artists.
            foreach(ArtistGroup group in group_array) {
                group.Clear();
            }
            
            ForEachItemAdd(base_model);
        }
        
        private void ForEachItemAdd(System.Collections.IEnumerable items) {
            foreach(object item in items) {
                var artist = (Artist)item;
                if(artist == null) {
                    continue; // an unbound slot, added when its artist loads (Replace)
                }
                var group = group_array[ArtistGroup.GetGroupIndex(artist)];
                
                if(group.OnFilter(artist)) {
                    group.Add(artist);
                }
            }
        }

        private void ForEachItemRemove(System.Collections.IEnumerable items) {
            foreach(object item in items) {
                if(item == null) {
                    continue;
                }
                var artist = item as Artist;
                // The removal is wrapped in an action so the same step can run either at once or
                // in the load callback.
                Action perform_remove = () => {
                    var group = group_array[ArtistGroup.GetGroupIndex(artist)];
                    
                    if(group.OnFilter(artist)) {
                        group.Remove(artist);
                    }
                };

                // ListModelBase reports a removed slot by its ObjectKey rather than its artist, so
                // the artist is loaded by key and removed in the callback.
                if(artist == null && item is ObjectKey) {
                    artist = ModelFactory.Load(ObjectType.FromRealType (typeof(Artist)), (ObjectKey)item, 
                        (Artist a) => { perform_remove (); });
                } else {
                    perform_remove();
                }
            }
        }
        
        private void OnBaseModelCollectionChanged(object o, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) {
            switch(args.Action) {
              case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                ForEachItemAdd(args.NewItems);
                break;
              case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                ForEachItemRemove(args.OldItems);
                break;
              case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                // When an unbound slot is bound, the Replace has a null old item, which
                // ForEachItemRemove skips, so only the newly loaded artist is added.
                ForEachItemRemove(args.OldItems);
                ForEachItemAdd(args.NewItems);
                break;
              case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                Rebuild();
                break;
            }
        }

    }
	
}
