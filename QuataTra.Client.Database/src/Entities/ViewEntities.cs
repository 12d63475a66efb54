namespace QuataTra.Client.Database.Entities
{
    /// <summary>
    /// Constructed view for server query grid
    /// </summary>
    public class ViewServer
    {
        /// <summary>
        /// Plain row shape for the server grid, with no base Entity fields.
        /// </summary>
        public string Country { get; set; }
        public string State { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>
    /// Constructed view for user query grids
    /// </summary>
    public class ViewUser
    {
        /// <summary>
        /// Server holds display text here rather than a ServerEntity.
        /// </summary>
        public string Email { get; set; }
        public string Server { get; set; }
    }
}
