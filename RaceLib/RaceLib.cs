/*
 * Defines the stored race entities and a LiteDB database in database.db. Connection=shared lets
 * the many short-lived Database instances used elsewhere open the same file. Each collection is
 * named after its entity type by GetCollection<T>().
 */
using LiteDB;

namespace RaceLib
{
    public enum SyncWith { FPVTrackside }

    public class BaseObject
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
    }

    public class Event : BaseObject
    {
        public bool Sync { get; set; }
        public SyncWith SyncWith { get; set; }
    }

    public class Pilot : BaseObject { }

    public class Patreon : BaseObject
    {
        public string ThumbURL { get; set; }
        public string ThumbFilename { get; set; }
    }

    public record Race(Pilot[] Pilots);

    public class EventManager
    {
        public Event Event;
        public Race[] Races;
    }

    public class Database() : LiteDatabase("Filename=database.db;Connection=shared")
    {
        public ILiteCollection<Event> Events => GetCollection<Event>();
        public ILiteCollection<Pilot> Pilots => GetCollection<Pilot>();
        public ILiteCollection<Patreon> Patreons => GetCollection<Patreon>();
    }

    public static class Extensions
    {
        /// <summary>
        /// Deletes by ID and counts only the IDs that existed. For example, three items with one
        /// unknown ID return 2. ToArray evaluates items once, before any delete.
        /// </summary>
        public static int Delete<T>(this ILiteCollection<T> collection, IEnumerable<T> items) where T : BaseObject => items.ToArray().Count(item => collection.Delete(item.ID));
    }
}
