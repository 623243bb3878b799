/*
 * Derives a report name from a report generator's type name by checking the type and trimming its
 * "ReportGenerator" suffix, caching one result per type. The instance and generic overloads all
 * lead to Get(Type), and GetPublicName appends "Report" when it is missing.
 */
using System;
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Reporting
{
	public static class ReportNames
	{
		private static readonly string ReportGeneratorTypeSuffix = "ReportGenerator";
		/// <summary>
		/// Failed checks throw inside the factory, so nothing is cached and an invalid type throws
		/// again on every call.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, string> _reportNameByType = new ConcurrentDictionary<Type, string>();

		public static string Get(IReportGenerator reportGenerator)
		{
			if (reportGenerator == null) throw new ArgumentNullException("reportGenerator");

			return Get(reportGenerator.GetType());
		}
		
		public static string Get<T>() where T: IReportGenerator
		{
			return Get(typeof(T));
		}

		public static string GetPublicName(IReportGenerator reportGenerator)
		{
			return GetPublicName(Get(reportGenerator));
		}

		public static string GetPublicName(string reportName)
		{
			// Example: "Orders" becomes "OrdersReport", while "SalesReport" comes back unchanged.
			return reportName.EndsWith("Report") ? reportName : reportName + "Report";
		}

		public static string Get(Type type)
		{
			return _reportNameByType.GetOrAdd(type, t =>
			{
				if (!t.ImplementsInterface<IReportGenerator>()) throw new ArgumentException(string.Format("Type '{0}' does not implement interface '{1}'.", type.FullName, typeof(IReportGenerator).FullName));
				if (!t.Name.EndsWith(ReportGeneratorTypeSuffix)) throw new ArgumentException(string.Format("Type name '{0}' should end with '{1}'.", type.FullName, ReportGeneratorTypeSuffix));
				// A type named exactly "ReportGenerator" passes the suffix check but would leave
				// no report name.
				if (t.Name == ReportGeneratorTypeSuffix) throw new ArgumentException(string.Format("Type name '{0}' does not contain report name.", type.FullName));

				return t.Name.RemoveEnd(ReportGeneratorTypeSuffix);
			});
		}
	}
}
