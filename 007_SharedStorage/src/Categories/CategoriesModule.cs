using System;
using System.Reactive.Subjects;
using Autofac;

namespace Shared.Storage.Categories
{
    public class CategoriesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // One database per container, since its constructor configures the shared document
            // database; one subject per notice type carries its saves to subscribers.
            builder.RegisterType<CategoryDatabase>().AsSelf().As<ICategoryDatabase>().SingleInstance();
            builder.RegisterType<Subject<CategorySaved>>().As<IObserver<CategorySaved>>().As<IObservable<CategorySaved>>().SingleInstance();
            builder.RegisterType<Subject<CategoryGroupSaved>>().As<IObserver<CategoryGroupSaved>>().As<IObservable<CategoryGroupSaved>>().SingleInstance();
        }
    }
}
