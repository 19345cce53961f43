// Plain in-memory stand-in for SharePoint (not SharePoint): web part connections (Mono's System.Web lacks the connection
// attributes, WebPartConnection and WebPartTransformer), the filter interfaces, the filter transformer, and the list view
// web part as a filter consumer.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
	/// <summary>Marks the method by which a web part provides its connection data.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ConnectionProviderAttribute : Attribute
	{
		public ConnectionProviderAttribute(string displayName, string id) { DisplayName = displayName; ID = id; }
		public string DisplayName { get; }
		public string ID { get; }
	}

	/// <summary>Marks the method by which a web part receives connection data.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ConnectionConsumerAttribute : Attribute
	{
		public ConnectionConsumerAttribute(string displayName) { DisplayName = displayName; }
		public string DisplayName { get; }
	}

	/// <summary>Turns the data of a provider into the interface a consumer takes.</summary>
	public abstract class WebPartTransformer
	{
		public abstract object Transform(object providerData);
	}

	public class WebPartTransformerCollection : Collection<WebPartTransformer> { }

	/// <summary>A connection between two web parts of the page, named by their IDs, through its transformer (if any).</summary>
	public class WebPartConnection
	{
		public string ProviderID { get; set; }
		public string ConsumerID { get; set; }
		public WebPartTransformerCollection Transformers { get; } = new WebPartTransformerCollection();
		public WebPartTransformer Transformer { get { return Transformers.FirstOrDefault(); } }
	}

	public class WebPartConnectionCollection : Collection<WebPartConnection> { }

	/// <summary>What a filter web part provides.</summary>
	public interface ITransformableFilterValues
	{
		bool AllowAllValue { get; }
		bool AllowEmptyValue { get; }
		bool AllowMultipleValues { get; }
		string ParameterName { get; }
		ReadOnlyCollection<string> ParameterValues { get; }
	}

	/// <summary>What a filter consumer takes: the values for its parameter (column) ParameterName.</summary>
	public interface IFilterValues
	{
		string ParameterName { get; }
		ReadOnlyCollection<string> ParameterValues { get; }
	}

	/// <summary>Hands a filter's values to a consumer as the values of the consumer's parameter MappedConsumerParameterName.</summary>
	public sealed class TransformableFilterValuesToFilterValuesTransformer : WebPartTransformer, IFilterValues
	{
		ITransformableFilterValues provider;

		public string MappedConsumerParameterName { get; set; }
		public string ParameterName { get { return MappedConsumerParameterName; } }
		public ReadOnlyCollection<string> ParameterValues { get { return provider.ParameterValues; } }

		public override object Transform(object providerData)
		{
			provider = (ITransformableFilterValues)providerData;
			return this;
		}
	}

	/// <summary>The page's connections: made when the page has loaded (LoadComplete, after the posted values), before the parts render.</summary>
	public partial class WebPartManager
	{
		public WebPartConnectionCollection StaticConnections { get; } = new WebPartConnectionCollection();

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Page.LoadComplete += (s, a) => { foreach (var c in StaticConnections) Connect(c); };
		}

		/// <summary>Passes what the provider's [ConnectionProvider] method returns, through the transformer, to the consumer's [ConnectionConsumer] method.</summary>
		void Connect(WebPartConnection connection)
		{
			Control provider = Find(Page, connection.ProviderID), consumer = Find(Page, connection.ConsumerID);
			var data = Point(provider, typeof(ConnectionProviderAttribute)).Invoke(provider, null);
			if (connection.Transformer != null) data = connection.Transformer.Transform(data);
			Point(consumer, typeof(ConnectionConsumerAttribute)).Invoke(consumer, new[] { data });
		}

		static MethodInfo Point(Control part, Type attribute)
		{
			return part.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(m => m.IsDefined(attribute, true));
		}

		static Control Find(Control root, string id)
		{
			foreach (Control c in root.Controls)
			{
				var found = c.ID == id ? c : Find(c, id);
				if (found != null) return found;
			}
			return null;
		}
	}

	/// <summary>A list view consumes filter values: it then shows only the rows whose column ParameterName has one of them.</summary>
	public partial class ListViewWebPart
	{
		IFilterValues filterValues;

		[ConnectionConsumer("Filter")]
		internal void SetFilterValues(IFilterValues values)
		{
			filterValues = values;
		}

		bool Shows(SPList list, SPListItem item)
		{
			var values = filterValues == null ? null : filterValues.ParameterValues;
			return values == null || values.Contains(FieldOf(list, filterValues.ParameterName).GetFieldValueAsText(item[filterValues.ParameterName]));
		}
	}
}
