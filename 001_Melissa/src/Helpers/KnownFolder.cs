/*
 * Enumerates eleven standard user folder kinds, from Contacts to Videos, numbered from zero.
 */
namespace Melissa.Helpers
{
    public enum KnownFolder
    {
        Contacts,
        Desktop,
        Documents,
        Downloads,
        Favorites,
        Links,
        Music,
        Pictures,
        SavedGames,
        SavedSearches,
        Videos
    }
}
