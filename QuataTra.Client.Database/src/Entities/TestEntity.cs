namespace QuataTra.Client.Database.Entities
{
    /// <summary>
    /// Entity for Testing
    /// </summary>
    public class TestEntity : Entity
    {
        /// <summary>
        /// Ordering value 1 makes Text the first grid column.
        /// </summary>
        [EntityVisual("Text", true, 1)]
        public string Text { get; set; }
    }
}
