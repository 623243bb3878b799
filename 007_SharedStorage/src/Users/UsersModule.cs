using System;
using System.Reactive.Subjects;
using Autofac;

namespace Shared.Storage.Users
{
	public class UsersModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<UserDatabase>().AsSelf().As<IUserDatabase>().SingleInstance();
			builder.RegisterType<UserSettingsDatabase>().AsSelf().As<IUserSettingsDatabase>().SingleInstance();
			builder.RegisterType<Subject<UserSaved>>().As<IObserver<UserSaved>>().As<IObservable<UserSaved>>().SingleInstance();
		}
	}
}
