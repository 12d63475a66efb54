using System;

namespace QuataTra.Client.Database.Entities
{
    /// <summary>
    /// Entity for local database information
    /// - LogEntity : Log duplicate entity
    /// - OrganizationAuthenticationEntity : API key/secret save for a server.
    /// </summary>
    public class Entity
    {
        // Construct our guids.
        public Entity()
        {
            // Every new instance gets a fresh Guid, so an entity loaded from storage keeps its Id
            // only if the loader overwrites this one.
            this.Id = Guid.NewGuid();
        }

        // Id
        [EntityVisual]
        public virtual Guid Id { get; set; }

        // The date the entity was updated.
        [EntityVisual]
        public virtual DateTime? UpdateDate { get; set; }

        // The date the entity was created.
        [EntityVisual]
        public virtual DateTime CreateDate { get; set; }

        // Format the entity to a string to display easy in the GUI
        public override string ToString()
        {
            // Returns only the runtime type name, so subclasses that want readable grid text must
            // override this.
            return this.GetType().Name;
        }
    }
}
