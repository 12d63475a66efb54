/*
 * Combo box whose selection is read and set as an Entity: SetEntities refills the items and
 * selects the first one, the getter casts the current item, and the setter finds an item by its
 * ToString text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using QuataTra.Client.Database.Entities;

namespace QuataTra.Controls
{
    public class EntityComboBox : ComboBox
    {
        public EntityComboBox()
        {
            // Text search is turned off, so typing does not move the selection by item text.
            this.IsTextSearchEnabled = false;
        }

        public Entity SelectedEntity
        {
            get
            {
                Entity selectedEntity = null;
                if (this.SelectedIndex != -1)
                {
                    selectedEntity = this.SelectedItem as Entity;
                }
                return selectedEntity;
            }
            set
            {
                Entity entity = value;
                if (this.Items.Count != 0)
                {
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        // Items are matched by their ToString text, not by reference, so the first
                        // item with equal text is selected; with no match or no items the
                        // selection stays as it was.
                        if (this.Items[i].ToString().Equals(entity.ToString()))
                        {
                            this.SelectedIndex = i;
                            return;
                        }
                    }
                }
            }
        }

        public void SetEntities<T>(IList<T> list)
        {
            this.Items.Clear();
            if (list == null) return;

            for (int i = 0; i < list.Count; i++)
            {
                this.Items.Add(list[i]);
            }
            if (this.Items.Count > 0)
            {
                this.SelectedIndex = 0;
            }
        }
    }
}
