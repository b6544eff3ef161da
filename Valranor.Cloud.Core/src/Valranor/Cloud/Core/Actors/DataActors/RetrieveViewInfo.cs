/*
 * Lists an entity's views. Perform passes the entityName field and fixed access, main-view and
 * system-view lists to RecordQueries.GetRelatedRows over entity_view.view_name, then returns the
 * rows under a name/label schema; Validate only assigns the entity key.
 */
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.DataActors
{
    class RetrieveViewInfo : IRecordProcessor, IRecordValidator
    {
        public Record Validate(Record data)
        {

            SqlQueryBuilder.AssignEntityKey(data);
            return data;
        }

        static readonly string[] _accessList = new string[] { "ENTITY:VIEW", "ADD_ACCESS.type", "DEL_ACCESS.type" };

        static readonly string[] _mainView = new string[] { "MAIN, VIEW_LIST", "LIST" };

        /// <summary>
        /// Pairs of name and label strings handed to GetRelatedRows with the other fixed lists.
        /// </summary>
        static readonly string[][] _systemViews = new string[][] {
            new string[]{ "GROUP", "User Group" },

            new string[] { "ROLE", "User Role" },

            new string[] { "CUSTOM", "Custom User Group" },

            new string[] { "USER", "User Portal" }
        };

        public object Perform(Record data)
        {
            var entityName = data.GetFieldValue("entityName") as string;

            var result = RecordQueries.GetRelatedRows(entityName, "entity_view", "view_name", _accessList, _mainView, _systemViews);

            DataSheet ds = new DataSheet();
            ds.Schema = new string[][] { new string[] { "name", "label" } };
            ds.Data = result;


            return ds;

        }
    }

}
