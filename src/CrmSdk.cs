/*
 * Declares the wire contracts for the CRM 2011 organization service and the one operation it
 * exposes here. A call fills an OrganizationRequest's name and parameter dictionary, passes it to
 * BeginExecute, and reads the OrganizationResponse's Results from EndExecute in the callback.
 * Queries are built from a QueryExpression holding a ColumnSet, a FilterExpression of
 * ConditionExpressions, OrderExpressions and PagingInfo. They come back as an EntityCollection of
 * Entity objects whose fields sit in an AttributeCollection. Both dictionaries hold object values,
 * so any concrete type travelling inside them has to be a known type of the service contract.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ServiceModel;

// The CRM 2011 organization service client, as a Silverlight service reference would have generated it,
// with the members this application calls.
namespace OBDEZA.CRM.Summary.CrmSdk
{
    /// <summary>
    /// These are the XML namespaces the contracts serialize under; the service matches elements by
    /// name and namespace, so these strings have to equal the service's own.
    /// </summary>
    static class Namespaces
    {
        public const string Contracts = "http://schemas.microsoft.com/xrm/2011/Contracts";
        public const string Services = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
        public const string Metadata = "http://schemas.microsoft.com/xrm/2011/Metadata";
    }

    /// <summary>
    /// Each entry is written as a KeyValuePairOfstringanyType element with key and value children;
    /// values are typed object, so each value's runtime type is written with it and must be a known
    /// type of the contract.
    /// </summary>
    [CollectionDataContract(Name = "ParameterCollection", Namespace = Namespaces.Contracts, ItemName = "KeyValuePairOfstringanyType", KeyName = "key", ValueName = "value")]
    public class ParameterCollection : Dictionary<string, object>
    {
    }

    [CollectionDataContract(Name = "AttributeCollection", Namespace = Namespaces.Contracts, ItemName = "KeyValuePairOfstringanyType", KeyName = "key", ValueName = "value")]
    public class AttributeCollection : Dictionary<string, object>
    {
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OrganizationRequest
    {
        [DataMember]
        public string RequestName { get; set; }

        [DataMember]
        public ParameterCollection Parameters { get; set; }

        /// <summary>
        /// Reading needs Parameters set and the name present, or it throws NullReferenceException
        /// or KeyNotFoundException; writing creates Parameters on first use, so request["Query"] =
        /// q works on a new request without setting Parameters first.
        /// </summary>
        public object this[string name]
        {
            get { return Parameters[name]; }
            set { (Parameters = Parameters ?? new ParameterCollection())[name] = value; }
        }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OrganizationResponse
    {
        [DataMember]
        public ParameterCollection Results { get; set; }

        /// <summary>
        /// Same pattern over Results: reading a name the service did not return throws
        /// KeyNotFoundException.
        /// </summary>
        public object this[string name]
        {
            get { return Results[name]; }
            set { (Results = Results ?? new ParameterCollection())[name] = value; }
        }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class Entity
    {
        [DataMember]
        public AttributeCollection Attributes { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }

        /// <summary>
        /// Gives new entities an empty attribute dictionary; DataContractSerializer does not run
        /// constructors, so a deserialized entity has whatever Attributes the message carried.
        /// </summary>
        public Entity()
        {
            Attributes = new AttributeCollection();
        }

        /// <summary>
        /// A missing key or a null value gives default(T); otherwise the value is cast directly, so
        /// a stored int read as long throws InvalidCastException, and an absent OptionSetValue
        /// reads as null.
        /// </summary>
        public T GetAttributeValue<T>(string attributeLogicalName)
        {
            object value;
            return Attributes.TryGetValue(attributeLogicalName, out value) && value != null ? (T)value : default(T);
        }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class EntityReference
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class EntityCollection
    {
        [DataMember]
        public ObservableCollection<Entity> Entities { get; set; }

        [DataMember]
        public bool MoreRecords { get; set; }

        /// <summary>
        /// As with Entity, only locally created collections get this empty list, because
        /// deserialization skips the constructor.
        /// </summary>
        public EntityCollection()
        {
            Entities = new ObservableCollection<Entity>();
        }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OptionSetValue
    {
        [DataMember]
        public int Value { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class ColumnSet
    {
        [DataMember]
        public bool AllColumns { get; set; }

        [DataMember]
        public ObservableCollection<string> Columns { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class QueryExpression
    {
        [DataMember]
        public ColumnSet ColumnSet { get; set; }

        [DataMember]
        public FilterExpression Criteria { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public ObservableCollection<OrderExpression> Orders { get; set; }

        [DataMember]
        public PagingInfo PageInfo { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class FilterExpression
    {
        [DataMember]
        public ObservableCollection<ConditionExpression> Conditions { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class ConditionExpression
    {
        [DataMember]
        public string AttributeName { get; set; }

        [DataMember]
        public ConditionOperator Operator { get; set; }

        [DataMember]
        public ObservableCollection<object> Values { get; set; }
    }

    /// <summary>
    /// Only Equal is declared, and a data-contract enum serializes by member name, so a
    /// ConditionOperator cast from any other number cannot be serialized.
    /// </summary>
    [DataContract(Namespace = Namespaces.Contracts)]
    public enum ConditionOperator
    {
        [EnumMember]
        Equal = 0
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class OrderExpression
    {
        [DataMember]
        public string AttributeName { get; set; }

        [DataMember]
        public OrderType OrderType { get; set; }
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public enum OrderType
    {
        [EnumMember]
        Ascending = 0,
        [EnumMember]
        Descending = 1
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public class PagingInfo
    {
        [DataMember]
        public int Count { get; set; }

        [DataMember]
        public int PageNumber { get; set; }
    }

    [DataContract(Namespace = Namespaces.Metadata)]
    public class EntityMetadata
    {
        [DataMember]
        public string IconSmallName { get; set; }

        [DataMember]
        public bool? IsActivity { get; set; }

        [DataMember]
        public bool? IsCustomEntity { get; set; }

        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public int? ObjectTypeCode { get; set; }
    }

    /// <summary>
    /// Marked as flags though only Entity is declared; it and RollupType travel as object-typed
    /// request parameters, which is why both appear among the known types below.
    /// </summary>
    [DataContract(Namespace = Namespaces.Metadata)]
    [Flags]
    public enum EntityFilters
    {
        [EnumMember]
        Entity = 1
    }

    [DataContract(Namespace = Namespaces.Contracts)]
    public enum RollupType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Related = 1
    }

    /// <summary>
    /// Every type that may appear as an object value in a parameter, result or attribute dictionary
    /// is listed so the serializer can write and read it; a value of an unlisted type fails to
    /// serialize.
    /// </summary>
    [ServiceContract(Name = "IOrganizationService", Namespace = Namespaces.Services)]
    [ServiceKnownType(typeof(Entity))]
    [ServiceKnownType(typeof(EntityReference))]
    [ServiceKnownType(typeof(EntityCollection))]
    [ServiceKnownType(typeof(OptionSetValue))]
    [ServiceKnownType(typeof(ColumnSet))]
    [ServiceKnownType(typeof(QueryExpression))]
    [ServiceKnownType(typeof(RollupType))]
    [ServiceKnownType(typeof(EntityFilters))]
    [ServiceKnownType(typeof(ObservableCollection<EntityMetadata>))]
    public interface IOrganizationService
    {
        /// <summary>
        /// This is one Execute operation in the asynchronous Begin/End pattern: EndExecute has to
        /// be given the IAsyncResult from BeginExecute, and it returns the response or throws the
        /// service's fault.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginExecute(OrganizationRequest request, AsyncCallback callback, object asyncState);

        OrganizationResponse EndExecute(IAsyncResult result);
    }
}
