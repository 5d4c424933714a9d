/*
 * Pairs a playlist involvement with its list of playlists; both are fixed by the constructor
 * because the setters are private.
 */
namespace Selbevio.Data.Models
{
    public class PlaylistGroup
    {
        public PlaylistGroup (PlaylistInvolvement involvement, ListModel<Playlist> playlists)
        {
            Involvement = involvement;
            Playlists = playlists;
        }

        public PlaylistInvolvement Involvement { get; private set; }

        public ListModel<Playlist> Playlists { get; private set; }
    }
}
