// Stand-in for the CRM 2011 organization service (<server>/XRMServices/2011/Organization.svc/web): a WCF ServiceHost
// on loopback that answers RetrieveAllEntities, RetrieveMultiple, Rollup and Retrieve by evaluating them over the
// records of a data file (see sample.xml), with the application's own CrmSdk data contracts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using OBDEZA.CRM.Summary.CrmSdk;

namespace Crm
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class OrganizationService : IOrganizationService
    {
        static readonly string[] partyLists = { "from", "to", "cc", "requiredattendees", "optionalattendees" };

        readonly List<EntityMetadata> metadata;
        readonly List<Entity> records;

        // Crm.exe <server address, e.g. http://127.0.0.1:5555> <data file>
        public static void Main(string[] args)
        {
            Host(args[0], XElement.Load(args[1]));
            Console.WriteLine("CRM organization service stand-in listening at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Host(string serverAddress, XElement data)
        {
            ServiceHost host = new ServiceHost(new OrganizationService(data));
            host.AddServiceEndpoint(typeof(IOrganizationService), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, serverAddress + "/XRMServices/2011/Organization.svc/web");
            host.Open();
            return host;
        }

        // <metadata name code activity custom icon/> for each entity; then one element per record, named by its
        // entity, with id, and one child per attribute: text is a string; date, option and bool give DateTime,
        // OptionSetValue and bool; type with id gives an EntityReference named by the text; party children give
        // an EntityCollection of activityparty (partyid as type, id and text, or address for addressused).
        public OrganizationService(XElement data)
        {
            metadata = data.Elements("metadata").Select(m => new EntityMetadata
            {
                LogicalName = (string)m.Attribute("name"),
                ObjectTypeCode = (int?)m.Attribute("code"),
                IsActivity = (bool?)m.Attribute("activity"),
                IsCustomEntity = (bool?)m.Attribute("custom"),
                IconSmallName = (string)m.Attribute("icon")
            }).ToList();

            records = data.Elements().Where(r => r.Name != "metadata").Select(r =>
            {
                Entity record = new Entity { LogicalName = r.Name.LocalName, Id = (Guid)r.Attribute("id") };
                bool activity = IsActivity(record.LogicalName);
                record.Attributes[activity ? "activityid" : record.LogicalName + "id"] = record.Id;
                if (activity)
                    record.Attributes["activitytypecode"] = record.LogicalName;
                foreach (XElement attribute in r.Elements())
                    record.Attributes[attribute.Name.LocalName] = Value(attribute);
                return record;
            }).ToList();
        }

        static object Value(XElement value)
        {
            if (value.Attribute("date") != null)
                return ((DateTime)value.Attribute("date")).ToUniversalTime();
            if (value.Attribute("option") != null)
                return new OptionSetValue { Value = (int)value.Attribute("option") };
            if (value.Attribute("bool") != null)
                return (bool)value.Attribute("bool");
            if (value.Attribute("type") != null)
                return new EntityReference { LogicalName = (string)value.Attribute("type"), Id = (Guid)value.Attribute("id"), Name = value.Value };
            if (!value.HasElements)
                return value.Value;

            EntityCollection parties = new EntityCollection();
            foreach (XElement party in value.Elements("party"))
            {
                Entity activityParty = new Entity { LogicalName = "activityparty" };
                activityParty.Attributes[party.Attribute("address") != null ? "addressused" : "partyid"] = party.Attribute("address") != null ? party.Attribute("address").Value : Value(party);
                parties.Entities.Add(activityParty);
            }
            return parties;
        }

        bool IsActivity(string logicalName)
        {
            return metadata.Any(m => m.LogicalName == logicalName && m.IsActivity == true);
        }

        public IAsyncResult BeginExecute(OrganizationRequest request, AsyncCallback callback, object asyncState)
        {
            TaskCompletionSource<OrganizationResponse> execution = new TaskCompletionSource<OrganizationResponse>(asyncState);
            try
            {
                execution.SetResult(Execute(request));
            }
            catch (Exception ex)
            {
                execution.SetException(ex);
            }
            if (callback != null)
                callback(execution.Task);
            return execution.Task;
        }

        public OrganizationResponse EndExecute(IAsyncResult result)
        {
            return ((Task<OrganizationResponse>)result).GetAwaiter().GetResult();
        }

        OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response = new OrganizationResponse();
            switch (request.RequestName)
            {
                case "RetrieveAllEntities":
                    response["EntityMetadata"] = new ObservableCollection<EntityMetadata>(metadata);
                    break;
                case "RetrieveMultiple":
                    response["EntityCollection"] = Query((QueryExpression)request["Query"], record => true);
                    break;
                case "Rollup":
                    EntityReference target = (EntityReference)request["Target"];
                    if (!new[] { "account", "contact", "opportunity" }.Contains(target.LogicalName))
                        throw new FaultException("Rollup is not supported for " + target.LogicalName + ".");
                    bool related = (RollupType)request["RollupType"] == RollupType.Related;
                    response["EntityCollection"] = Query((QueryExpression)request["Query"], record =>
                        Same(record.GetAttributeValue<object>("regardingobjectid"), target.Id) ||
                        related && partyLists.Any(list => (record.GetAttributeValue<EntityCollection>(list) ?? new EntityCollection()).Entities
                            .Any(party => Same(party.GetAttributeValue<object>("partyid"), target.Id))));
                    break;
                case "Retrieve":
                    EntityReference reference = (EntityReference)request["Target"];
                    Entity found = records.FirstOrDefault(r => r.LogicalName == reference.LogicalName && r.Id == reference.Id);
                    if (found == null)
                        throw new FaultException(reference.LogicalName + " With Id = " + reference.Id + " Does Not Exist");
                    response["Entity"] = Project(found, reference.LogicalName, (ColumnSet)request["ColumnSet"]);
                    break;
                default:
                    throw new FaultException("The request " + request.RequestName + " is not supported.");
            }
            return response;
        }

        // An attribute meets an Equal condition when it is the value, or a reference to the record with that id.
        static bool Same(object attribute, object value)
        {
            EntityReference reference = attribute as EntityReference;
            return Equals(reference != null ? reference.Id : attribute, value);
        }

        EntityCollection Query(QueryExpression query, Func<Entity, bool> belongs)
        {
            // Each condition is compared for equality with its first value only. Its operator, the
            // filter's And or Or, nested filters and link entities are not read, whereas CRM
            // applies all of them.
            IEnumerable<Entity> found = records.Where(r => query.EntityName == "activitypointer" ? IsActivity(r.LogicalName) : r.LogicalName == query.EntityName)
                .Where(r => query.Criteria == null || query.Criteria.Conditions.All(c => Same(r.GetAttributeValue<object>(c.AttributeName), c.Values[0])))
                .Where(belongs);

            IOrderedEnumerable<Entity> ordered = found.OrderBy(r => 0);
            foreach (OrderExpression order in query.Orders ?? new ObservableCollection<OrderExpression>())
            {
                ordered = order.OrderType == OrderType.Ascending
                    ? ordered.ThenBy(r => r.GetAttributeValue<object>(order.AttributeName), Comparer<object>.Default)
                    : ordered.ThenByDescending(r => r.GetAttributeValue<object>(order.AttributeName), Comparer<object>.Default);
            }

            EntityCollection collection = new EntityCollection();
            List<Entity> all = ordered.ToList();
            // Paging here uses only PageNumber and Count and never reads PagingCookie, unlike CRM,
            // which can continue a query from that cookie.
            int skip = query.PageInfo == null ? 0 : (query.PageInfo.PageNumber - 1) * query.PageInfo.Count;
            int take = query.PageInfo == null ? all.Count : query.PageInfo.Count;
            foreach (Entity record in all.Skip(skip).Take(take))
                collection.Entities.Add(Project(record, query.EntityName, query.ColumnSet));
            collection.MoreRecords = all.Count > skip + take;
            return collection;
        }

        static Entity Project(Entity record, string logicalName, ColumnSet columns)
        {
            Entity projected = new Entity { LogicalName = logicalName, Id = record.Id };
            foreach (KeyValuePair<string, object> attribute in record.Attributes.Where(a => columns == null || columns.AllColumns || columns.Columns.Contains(a.Key)))
                projected.Attributes[attribute.Key] = attribute.Value;
            return projected;
        }
    }
}
