using System;
using System.Reactive.Subjects;
using Autofac;

namespace Shared.Storage.Teams
{
	public class TeamsModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<TeamDatabase>().SingleInstance();
			builder.RegisterType<Subject<TeamSaved>>().As<IObserver<TeamSaved>>().As<IObservable<TeamSaved>>().SingleInstance();
		}
	}
}
