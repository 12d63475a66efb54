using System;

namespace QuataTra.Client.Database.Entities
{
    /// <summary>
    /// Marks a property for the entity grids: column name, shown or not, column order
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityVisualAttribute : Attribute
    {
        public EntityVisualAttribute()
        {
        }

        public EntityVisualAttribute(string name, bool visible, int order)
        {
            Name = name;
            Visible = visible;
            Order = order;
        }

        public string Name { get; private set; }

        public bool Visible { get; private set; }

        public int Order { get; private set; }
    }
}
