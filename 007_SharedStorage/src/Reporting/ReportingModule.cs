using System;
using System.Reactive.Subjects;
using Autofac;
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage.DocumentCaching;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.Diagnostics;
using Shared.Storage.Reporting.ReportQueries.GroupReportByTime;
using Shared.Storage.Reporting.ReportQueries.TopGroups;
using Shared.Storage.Reporting.ReportQueries.TopGroupUsers;
using Shared.Storage.Reporting.ReportQueries.UntaggedTime;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Tagging;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// Report generators, their updating, the report readers and tagging; the report databases
	/// themselves come from the database service providers.
	/// </summary>
	public class ReportingModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterInstance(new Subject<ReportSaved>()).As<IObserver<ReportSaved>>().As<IObservable<ReportSaved>>();
			builder.RegisterInstance(new Subject<ReportStatusChanged>()).As<IObserver<ReportStatusChanged>>().As<IObservable<ReportStatusChanged>>();
			builder.Register(c => new TimestampedDocumentWithAgeCache<SqlReport>(r => r.ReportId.ToString(), r => r.Report.Timestamp)).AsSelf().As<ICacheThings>().SingleInstance();
			builder.RegisterType<SqlActivityReportCache>().AsSelf().As<ICacheThings>().SingleInstance();
			builder.RegisterType<CommonReportingQueries>().SingleInstance();

			builder.RegisterType<ActivityReportGenerator>().As<IReportGenerator>().AsSelf().SingleInstance();
			builder.RegisterType<ReportUpdateController>().SingleInstance();
			builder.RegisterType<ReportUpdateService>().SingleInstance();
			builder.RegisterType<ReportingDiagnosticsWatcher>().SingleInstance();
			builder.RegisterType<ReportingDiagnosticsWatcherService>().SingleInstance();

			builder.RegisterType<ActivityReader>().As<IActivityReader>().AsSelf().SingleInstance();
			builder.RegisterType<GroupReportByTimeReports>().InstancePerDependency();
			builder.RegisterType<TopGroupUsersReports>().SingleInstance();
			builder.RegisterType<TopGroupsReports>().SingleInstance();
			builder.RegisterType<UntaggedTimeReports>().SingleInstance();
			builder.RegisterType<TagService>().SingleInstance();
		}
	}

	public static class ReportingStartupServiceRegistryExtensions
	{
		/// <summary>
		/// Keeps reports current while the application runs.
		/// </summary>
		public static IStartupServiceRegistry AddReportingServices(this IStartupServiceRegistry startupServiceRegistry)
		{
			return startupServiceRegistry
				.Add<ReportUpdateService>()
				.Add<ReportingDiagnosticsWatcherService>();
		}
	}
}
