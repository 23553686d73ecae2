namespace Evrivik.Classes
{
    /// <summary>
    /// Database connection: a display name, the server, the database and the login.
    /// </summary>
    public class DatabaseCommSettings
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
