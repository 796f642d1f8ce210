// Stand-in for MicroPlumberd's command bus and service registration, over the in-memory store in
// EventStore.cs: all events are lost at restart.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using MicroPlumberd.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MicroPlumberd.Services
{
    public interface ICommandHandler<TCommand>
    {
        Task<object?> Execute(string id, TCommand command);
    }

    /// <summary>A handler addressed by a typed id; its default members end in Handle(id, command).</summary>
    public interface ICommandHandler<TId, TCommand> : ICommandHandler<TCommand> where TId : IParsable<TId>
    {
        Task Handle(TId id, TCommand command);

        async Task<object?> Execute(TId id, TCommand command)
        {
            await Handle(id, command);
            return null;
        }

        Task<object?> ICommandHandler<TCommand>.Execute(string id, TCommand command) => Execute(TId.Parse(id, null), command);
    }

    /// <summary>A handler class that registers its own services.</summary>
    public interface IServiceTypeRegister
    {
        static abstract IServiceCollection RegisterHandlers(IServiceCollection services, bool scoped);
        static abstract IEnumerable<Type> CommandTypes { get; }
        static abstract IEnumerable<Type> ReturnTypes { get; }
        static abstract IEnumerable<Type> FaultTypes { get; }
    }

    /// <summary>Checks the command's data annotations, then runs the handler it wraps.</summary>
    public sealed class CommandHandlerAttributeValidator<TCommand>(ICommandHandler<TCommand> next) : ICommandHandler<TCommand>
    {
        public Task<object?> Execute(string id, TCommand command)
        {
            Validator.ValidateObject(command!, new ValidationContext(command!), validateAllProperties: true);
            return next.Execute(id, command);
        }
    }
}

namespace MicroPlumberd
{
    public interface ICommandBus
    {
        /// <summary>Runs the command's handler in process, addressed by the recipient's id as text.</summary>
        Task SendAsync(object recipientId, object command);
    }

    public sealed class CommandBus(IServiceProvider services) : ICommandBus
    {
        public Task SendAsync(object recipientId, object command)
        {
            // Unlike MicroPlumberd, whose bus sends the command through EventStoreDB to a
            // subscribed handler, this one calls the handler directly, so its exceptions reach the
            // sender unwrapped.
            var handlerType = typeof(ICommandHandler<>).MakeGenericType(command.GetType());
            var handler = services.GetRequiredService(handlerType);
            return (Task)handlerType.GetMethod("Execute")!
                .Invoke(handler, BindingFlags.DoNotWrapExceptions, null, [recipientId.ToString(), command], null)!;
        }
    }

    public sealed record EventHandlerRegistration(Type HandlerType, IReadOnlyList<Type> Types, FromRelativeStreamPosition Start);

    /// <summary>Subscribes every registered event handler to the store when the host starts.</summary>
    public sealed class EventHandlerSubscriptions(IServiceProvider services, PlumberInstance store,
        IEnumerable<EventHandlerRegistration> registrations) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            foreach (var r in registrations)
                await store.Subscribe((IEventHandler)services.GetRequiredService(r.HandlerType), r.Types, r.Start);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public static class PlumberServiceCollectionExtensions
    {
        /// <summary>The in-memory store as IPlumberInstance, the bus, and the handlers' subscriptions.</summary>
        public static IServiceCollection AddPlumber(this IServiceCollection services)
        {
            services.AddSingleton<PlumberInstance>();
            services.AddSingleton<IPlumberInstance>(sp => sp.GetRequiredService<PlumberInstance>());
            services.AddSingleton<ICommandBus, CommandBus>();
            services.AddHostedService<EventHandlerSubscriptions>();
            return services;
        }

        public static IServiceCollection AddSingletonEventHandler<T>(this IServiceCollection services,
            FromRelativeStreamPosition start = default) where T : class, IEventHandler, ITypeRegister
        {
            services.AddSingleton<T>();
            services.AddSingleton(new EventHandlerRegistration(typeof(T), T.Types.ToList(), start));
            return services;
        }

        public static IServiceCollection AddSingletonCommandHandler<T>(this IServiceCollection services) where T : class
        {
            if (typeof(IServiceTypeRegister).IsAssignableFrom(typeof(T)))
                return (IServiceCollection)typeof(PlumberServiceCollectionExtensions)
                    .GetMethod(nameof(RegisterOwnHandlers), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(typeof(T)).Invoke(null, [services])!;

            services.AddSingleton<T>();
            foreach (var handler in typeof(T).GetInterfaces()
                         .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICommandHandler<>)))
                services.AddSingleton(handler, sp => sp.GetRequiredService<T>());
            return services;
        }

        private static IServiceCollection RegisterOwnHandlers<T>(IServiceCollection services) where T : IServiceTypeRegister =>
            T.RegisterHandlers(services, false);
    }
}
