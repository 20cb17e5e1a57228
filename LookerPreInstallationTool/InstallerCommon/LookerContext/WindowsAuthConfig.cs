/*
 * Holds the host, database, domain account and ticket lifetime for reaching the database with
 * Windows authentication.
 */
using Microsoft.Data.SqlClient;

namespace InstallerCommon.LookerContext
{
    public class WindowsAuthConfig
    {
        public string? DbHost { get; set; }

        public string? DbName { get; set; }

        public string? Domain { get; set; }

        public string? Username { get; set; }

        public string? Password { get; set; }

        /// <summary>
        /// Windows domains give user tickets 10 hours by default.
        /// </summary>
        public int TicketLifetimeHours { get; set; } = 10;

        /// <summary>
        /// Integrated security makes the connection use the running process's Windows identity, so
        /// Username and Password never enter this string.
        /// </summary>
        public string ConnectionString => new SqlConnectionStringBuilder
        {
            DataSource = DbHost!,
            InitialCatalog = DbName!,
            IntegratedSecurity = true
        }.ConnectionString;
    }
}
