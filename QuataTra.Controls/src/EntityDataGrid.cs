/*
 * Shows entities in a DataGrid and maps the selected row back to its entity. Rows come either from
 * a bound entity list or from an EntityDataTable, whose rows are EntityDataRows that copy an
 * entity's visible properties into named columns as strings. SelectedEntity returns the first
 * selected item when it is an Entity, or unwraps its DataRowView to the row's stored entity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuataTra.Client.Database.Entities;
using System.ComponentModel;
using QuataTra.Client;
using System.ServiceProcess;
using QuataTra.Common;

namespace QuataTra.Controls
{
    /// <summary>
    /// Grid that exposes the entity behind the selected row; rows come from a list of entities or
    /// from an EntityDataTable.
    /// </summary>
    public class EntityDataGrid : DataGrid
    {

        private EntityDataTable table = null;

        [Browsable(false)]
        public Entity SelectedEntity
        {
            get
            {
                Entity selectedEntity = null;
                // Only the first selected item is used; InitEntities sets single-row selection, so
                // there is at most one.
                if (this.SelectedItems.Count > 0)
                {
                    // The selected item is an entity, or a DataRowView over an EntityDataRow.
                    selectedEntity = this.SelectedItems[0] as Entity ?? ((this.SelectedItems[0] as DataRowView).Row as EntityDataRow).Entity;
                }
                return selectedEntity;
            }
        }

        /// <summary>
        /// Binds the raw list directly, so SelectedEntity returns the selected entity itself.
        /// </summary>
        public void InitEntities<T>(System.Collections.Generic.IList<T> entities)
        {
            // Columns are generated from the public properties of the list's elements, and a click
            // selects the whole row.
            this.AutoGenerateColumns = true;
            this.VerticalAlignment = VerticalAlignment.Center;
            this.SelectionMode = DataGridSelectionMode.Single;
            this.SelectionUnit = DataGridSelectionUnit.FullRow;
            this.ItemsSource = entities;
        }

    }

    public class EntityDataRow : DataRow
    {
        private Entity rowEntity = null;

        /// <summary>
        /// Just to create EntityDataRow from EntityDataTable 
        /// </summary>
        internal protected EntityDataRow(DataRowBuilder buider) : base(buider)
        {
            
        }

        public Entity Entity
        {
            get { return rowEntity; }
            // Setting the entity also refills the row's cells from it through InitEntity.
            set { this.rowEntity = value; InitEntity(rowEntity); }
        }

        /// <summary>
        /// Reflects over the public properties of the entity's runtime type, and each one with a
        /// Visible EntityVisualAttribute writes a string into the column named by the attribute, so
        /// the table must already have that column.
        /// </summary>
        public void InitEntity(object entity)
        {
            this.rowEntity = (Entity)entity;
            var props = entity.GetType().GetProperties();
            for (int i = 0; i < props.Length; i++)
            {
                // get only visual attribute entity
                object[] custAttr = props[i].GetCustomAttributes(typeof(EntityVisualAttribute), false);
                if (custAttr.Length > 0)
                {
                    EntityVisualAttribute column = (EntityVisualAttribute)custAttr[0];
                    if (column.Visible)
                    {
                        if (props[i].PropertyType == typeof(DateTime))
                        {
                            DateTime dt = (DateTime)props[i].GetValue(entity, null);
                            // Milliseconds are not checked, so a time of 00:00:00.5 still shows as
                            // a date only; any other time adds HH:mm:ss in 24-hour form.
                            if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0)
                            {
                                this[column.Name] = dt.Date.ToString("dd.MM.yyyy");
                            }
                            else
                            {
                                this[column.Name] = dt.ToString("dd.MM.yyyy HH:mm:ss");
                            }
                        }
                        else
                        {
                            object str = props[i].GetValue(entity, null);
                            if (str != null)
                            {
                                this[column.Name] = str.ToString();
                            }
                        }
                        
                    }
                }
            }
        }
    }

    public class EntityDataTable : DataTable
    {
        /// <summary>
        /// DataTable.NewRow goes through this hook, so every row the table creates is an
        /// EntityDataRow, which the grid's SelectedEntity unwraps.
        /// </summary>
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return new EntityDataRow(builder);
        }
    }
}
