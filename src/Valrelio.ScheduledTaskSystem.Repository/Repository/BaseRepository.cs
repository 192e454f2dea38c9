/*
 * Base for every repository below; it holds the SqlSugar client given to the constructor.
 */
using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Repository.Repository
{
    public abstract class BaseRepository
    {
        protected BaseRepository(SqlSugarClient mainDbClient)
        {
            MainDbClient = mainDbClient;
        }

        public SqlSugarClient MainDbClient { get; }
    }
}
