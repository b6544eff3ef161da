namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveRelationInfo {
        private const string _errParamRecord = "The prefix is required.";
        private const string _errInvalidPrefix = "The prefix must be N1_, N21_ or N12_.";

        private const string _queryCommonCondition = " AND r.IsEnabled = 1";

        private const string _queryN1DataPrefix = "SELECT r.Name, e.Name, e.DisplayColumn, r.ForceEntity, e.PrimaryKeyColumn, e.StateCodeColumn, e.IconUrl, e.Icon, e.PageType FROM Relationship AS r INNER JOIN Entity AS e ON r.ReferencedEntityId = e.EntityId ";
        private const string _queryN1DataSuffix = "WHERE r.ReferencingEntityName = '{0}'";
        private const string _queryN1DataTail = " AND r.RelationType = 'N1'";
        private const string _queryN1DataOrder = " ORDER BY r.Name";

        private const string _queryN21DataHead = "SELECT * FROM (";
        private const string _queryN21DataBodyPrefix = "SELECT r.Name, e.Name AS TableName, e.DisplayColumn, r.ReferencingAttribute, e.PrimaryKeyColumn, e.StateCodeColumn, 0 AS Inheritence, e.Icon, e.IconUrl ";
        private const string _queryN21DataJoin = "FROM Relationship AS r INNER JOIN Entity AS e ON r.ReferencingEntityId = e.EntityId ";
        private const string _queryN21DataBodySuffix = "WHERE r.RelationType = 'N1' ";
        private const string _queryN21DataFilter = "AND r.ReferencedEntityName = '{0}'";
        private const string _queryN21DataUnion = " UNION ";
        private const string _queryN21DataSecondHead = "SELECT r.Name, e.Name AS TableName, e.DisplayColumn, r.ReferencingAttribute, e.PrimaryKeyColumn, e.StateCodeColumn, 1 AS Inheritence, e.Icon, e.IconUrl ";
        private const string _queryN21DataSecondBody = "";
        private const string _queryN21DataSecondSuffix = "INNER JOIN EntityInheritance AS ei ON ei.EntityId = r.ReferencedEntityId WHERE r.RelationType = 'N1' ";
        private const string _queryN21DataSecondFilter = "AND ei.Alias = '{0}'";
        private const string _queryN21DataTail = ") AS r WHERE 1 = 1";
        private const string _queryN21DataCuttail = " ORDER BY r.Name";

        private const string _queryN12Relation = "SELECT e.Name, e.DisplayColumn, r.ReferencingAttribute, r.ReferencingEntityName FROM Relationship AS r INNER JOIN Entity AS e ON r.ReferencingEntityId = e.EntityId ";
        private const string _queryN12RelationFilter = "WHERE r.{0} = '{1}'";
        private const string _queryN12RelationPrefix = "N12_";
        private const string _queryN12RelationInfix = "_";
    }
}
