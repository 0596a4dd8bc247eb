/*
 * Hosts the service. Main sets up console logging and builds the generic host with Autofac, and
 * Register chooses the implementations. After the host starts, StartAsync initializes the
 * database, validates the API, wires the PACS listeners to the database client and starts the
 * workers. A configuration reload calls ConfigChanged on each worker, and shutdown stops the
 * workers before disposing the PACS client.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Interfaces;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models.Api;
using Zenlerel.Alrorix.Common.Models.Database;
using Zenlerel.Alrorix.Common.Workers;
using Zenlerel.Alrorix.Data.Sqlite.Data;
using Zenlerel.Alrorix.Data.SqlServer.Data;
using Zenlerel.Alrorix.Export.Pacs;
using Zenlerel.Alrorix.Export.Pacs.Ccure9000;
using Zenlerel.Alrorix.Workers.Processors;
using ZenlerelLib.PublishSubscribe;
using ZenlerelLib.Workers;

namespace Zenlerel.Alrorix.Workers
{
	/// <summary>
	/// The service: settings from appsettings.json beside the executable (and the host's usual
	/// overrides), the PACS listeners feeding the local database, and the four workers.
	/// </summary>
	public static class Program
	{
		public static async Task Main(string[] args)
		{
			var repository = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly()!);
			// BasicConfigurator attaches a console appender. The Info root level then drops Debug
			// output, such as the request bodies logged by IpaasRestApiClient.
			BasicConfigurator.Configure(repository);
			repository.Root.Level = Level.Info;

			using var host = CreateHost(args);
			var scope = host.Services.GetAutofacRoot();
			await host.StartAsync();
			await StartAsync(scope);
			// Registered only after startup, so a settings reload during startup reaches no
			// worker. Wait blocks the reload callback until every worker has handled the change.
			using var onSettingsChange = ChangeToken.OnChange(host.Services.GetRequiredService<IConfiguration>().GetReloadToken,
				() => ForEachWorker(scope, w => w.ConfigChanged()).Wait());

			// WaitForShutdownAsync returns after the host has stopped, so the workers stop after
			// the host services but before the host and its container are disposed.
			await host.WaitForShutdownAsync();
			await StopAsync(scope);
		}

		public static IHost CreateHost(string[] args) =>
			Host.CreateDefaultBuilder(args)
				.UseContentRoot(AppContext.BaseDirectory)
				.UseServiceProviderFactory(new AutofacServiceProviderFactory())
				.ConfigureContainer<ContainerBuilder>((context, builder) => Register(builder, context.Configuration))
				.Build();

		private static void Register(ContainerBuilder builder, IConfiguration configuration)
		{
			builder.RegisterType<ConfigHandler>().As<IConfigHandler<RootConfig>>().SingleInstance();
			builder.RegisterType<CCureClient>().AsSelf().As<IPacsClient>().SingleInstance();
			// Read once, when the container is built. A non-empty connection string selects SQL
			// Server, otherwise SQLite is used, and a later change takes effect only after a
			// restart.
			if (string.IsNullOrEmpty(configuration[nameof(RootConfig.SqlServerConnectionString)]))
			{
				builder.RegisterType<SqliteDataCommand<object>>().As<IDataService>().SingleInstance();
			}
			else
			{
				builder.RegisterType<SqlServerDataCommand<object>>().As<IDataService>().SingleInstance();
			}

			builder.RegisterType<SydetixDbClient>().AsSelf().SingleInstance();
			builder.RegisterType<IpaasRestApiClient>().AsSelf().SingleInstance();
			builder.RegisterType<PacsCacher>().As<IPacsCacher>();
			builder.RegisterType<SydetixClientWrapper>().AsSelf();
			// Processors have no SingleInstance, so each resolution gets a new one. Workers are
			// single instances that can also be resolved as IWorker for ForEachWorker.
			builder.RegisterAssemblyTypes(typeof(Program).Assembly).AssignableTo<IProcessor>().AsSelf();
			builder.RegisterAssemblyTypes(typeof(Program).Assembly).AssignableTo<IWorker>().AsSelf().As<IWorker>().SingleInstance();
		}

		/// <summary>
		/// Prepares the database, validates the iPaaS, feeds the PACS events to the database and
		/// starts the workers.
		/// </summary>
		public static async Task StartAsync(ILifetimeScope scope)
		{
			await scope.Resolve<IDataService>().InitPacsDatabase();
			await scope.Resolve<IpaasRestApiClient>().SelfValidation();

			var pacsClient = scope.Resolve<CCureClient>();
			var dbClient = scope.Resolve<SydetixDbClient>();
			dbClient.SetSystemName(pacsClient.Name);
			// The casts choose the subscription for each event type, since the database client
			// subscribes to both.
			pacsClient.Subscribe((ISubscriber<AlrorixAccessEvent>)dbClient);
			pacsClient.Subscribe((ISubscriber<AlrorixHardwareEvent>)dbClient);
			pacsClient.StartAccessEventListener();
			pacsClient.StartHardwareEventListener();

			await ForEachWorker(scope, w => w.StartWorker());
		}

		public static async Task StopAsync(ILifetimeScope scope)
		{
			await ForEachWorker(scope, w => w.StopWorker());
			scope.Resolve<CCureClient>().Dispose();
		}

		/// <summary>
		/// Runs the action on the workers one after another. An exception from one stops the loop,
		/// and the remaining workers are skipped.
		/// </summary>
		private static async Task ForEachWorker(ILifetimeScope scope, Func<IWorker, Task> action)
		{
			foreach (var worker in scope.Resolve<IEnumerable<IWorker>>())
			{
				await action(worker);
			}
		}
	}
}
