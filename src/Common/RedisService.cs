/*
 * Caches values in Redis as JSON strings over one shared connection. Init only stores a lazy
 * connector; the first Get or Set opens the connection and later calls reuse it, so Init must run
 * before either is called.
 */
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Common
{
    /// <summary>
    /// Redis 缓存，值为 JSON；连接字符串由程序启动时设置一次
    /// </summary>
    public static class RedisService
    {
        private static Lazy<ConnectionMultiplexer> _connection;

        public static void Init(string connectionString)
        {
            _connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(connectionString));
        }

        private static IDatabase Db => _connection.Value.GetDatabase();

        /// <summary>
        /// 不存在时返回 null
        /// </summary>
        public static T Get<T>(string key)
        {
            var value = Db.StringGet(key);
            // A missing key, or a stored empty string, yields default(T), which is 0 rather than
            // null for value types such as int.
            return value.IsNullOrEmpty ? default : JsonConvert.DeserializeObject<T>(value.ToString());
        }

        /// <summary>
        /// Without an expiry the key stays until it is overwritten or deleted, and writing it this
        /// way also clears any TTL the key already had.
        /// </summary>
        public static bool Set(string key, object value) => Db.StringSet(key, JsonConvert.SerializeObject(value));

        public static bool Set(string key, object value, TimeSpan expiry) => Db.StringSet(key, JsonConvert.SerializeObject(value), expiry);
    }
}
