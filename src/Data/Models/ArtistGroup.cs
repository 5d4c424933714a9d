/*
 * BuildGroups makes 27 empty groups, each holding its own index and the same filter.
 * GetGroupIndex(Artist) picks an artist's group from the first letter of its sortable name,
 * falling back to its name. OnFilter applies the shared filter and lets every artist through when
 * that filter is null.
 */
using System;
using System.Collections.Generic;

namespace Selbevio.Data.Models {
    // The artists of one initial, by sortable name: group 0 is "#" (anything but A-Z), groups 1-26 are A-Z.
    public class ArtistGroup : List<Artist> {

        private const int GROUP_COUNT = 27;

        private int index;
        private Predicate<Artist> filter;

        private ArtistGroup(int index, Predicate<Artist> filter) {
            this.index = index;
            this.filter = filter;
        }

        public static List<ArtistGroup> BuildGroups(Predicate<Artist> filter) {
            var groups = new List<ArtistGroup>(GROUP_COUNT);
            for(int i = 0; i < GROUP_COUNT; i++) {
                groups.Add(new ArtistGroup(i, filter));
            }
            return groups;
        }

        public static int GetGroupIndex(ArtistGroup group) {
            return group.index;
        }

        public static int GetGroupIndex(Artist artist) {
            var name = artist.SortableName ?? artist.Name;
            if(string.IsNullOrEmpty(name)) {
                return 0;
            }

            var c = char.ToUpperInvariant(name[0]);
            // For example, "beck" upper-cases to 'B', which gives group 2, and "3 Doors" gives
            // group 0.
            return c >= 'A' && c <= 'Z' ? c - 'A' + 1 : 0;
        }

        public bool OnFilter(Artist artist) {
            return filter == null || filter(artist);
        }
    }
}
