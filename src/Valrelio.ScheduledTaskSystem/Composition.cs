/*
 * Builds the dependency-injection container and creates the database tables.
 * AddScheduledTaskSystem initialises Redis, registers one SqlSugar client per scope and discovers
 * repositories and services by reflection. It also adds singleton clients for Elasticsearch, the
 * HTTP APIs and the mapper, and binds the option sections. InitTables needs an already-built
 * provider, because it resolves the scoped client from a new scope.
 */
using System.Reflection;
using Common;
using EasyBom.DataCenter.HttpApi;
using EasyBom.DataCenter.HttpApi.IApi;
using LarkErp.HttpApi;
using LarkErp.HttpApi.IApi;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nest;
using SqlSugar;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Repository;
using Valrelio.ScheduledTaskSystem.Repository.Repository;
using Valrelio.ScheduledTaskSystem.Service.Service;
using ZenleDor.DataCenter.HttpApi;
using ZenleDor.DataCenter.HttpApi.IApi;
using ZenleDor.DataCenter.Model;

namespace Valrelio.ScheduledTaskSystem
{
    /// <summary>
    /// 程序的组装：程序与测试共用
    /// </summary>
    public static class Composition
    {
        public static IServiceCollection AddScheduledTaskSystem(this IServiceCollection services, IConfiguration configuration)
        {
            // Redis is initialised through a static service rather than the container, so it
            // happens on each call of this method.
            RedisService.Init(configuration.GetConnectionString("Redis"));
            // An existing environment variable takes precedence; the config value is used only
            // when the variable is absent.
            if (Environment.GetEnvironmentVariable("GOOGLE_INDEXING_BASE_URI") == null)
                Environment.SetEnvironmentVariable("GOOGLE_INDEXING_BASE_URI", configuration["GoogleIndexingBaseUri"]);

            var storeConnection = configuration.GetConnectionString("Store");
            // The client is scoped, so every repository and StoreDbContext resolved in the same
            // scope shares one client, and therefore one connection and transaction.
            services.AddScoped(_ => new SqlSugarClient(storeConnection));
            services.AddScoped<StoreDbContext>();
            // Scans the repository and service assemblies. Each public concrete class is
            // registered as scoped under every interface it implements whose namespace ends in
            // .IRepository or .IService. A class with two such interfaces gets two registrations,
            // so it is created once per interface within a scope.
            foreach (var type in typeof(BaseRepository).Assembly.GetTypes().Concat(typeof(CommonService).Assembly.GetTypes())
                         .Where(t => t.IsClass && !t.IsAbstract && t.IsPublic))
            foreach (var contract in type.GetInterfaces().Where(i => i.Namespace!.EndsWith(".IRepository") || i.Namespace.EndsWith(".IService")))
                services.AddScoped(contract, type);

            // DefaultFieldNameInferrer(p => p) keeps C# property names as field names instead of
            // NEST's default camel casing. The two mappings make ID_Distributor and ProductID the
            // document IDs.
            services.AddSingleton(new ElasticClient(new ConnectionSettings(new Uri(configuration["Elasticsearch"]))
                .DefaultFieldNameInferrer(p => p)
                .DefaultMappingFor<ProductPriceIndex>(m => m.IdProperty(p => p.ID_Distributor))
                .DefaultMappingFor<ProductIndex>(m => m.IdProperty(p => p.ProductID))));

            // One DataCenterApi instance backs all three interfaces, so they share its HttpClient.
            var dataCenterApi = new DataCenterApi(Http(configuration, "DataCenterApi"));
            services.AddSingleton<ISearchPageApi>(dataCenterApi).AddSingleton<IPriceApi>(dataCenterApi).AddSingleton<IProductApi>(dataCenterApi);
            services.AddSingleton<IDetailsPageApi>(new DetailsPageApi(Http(configuration, "EasyBomApi")));
            services.AddSingleton<ILarkErpApi>(new LarkErpApi(Http(configuration, "LarkErpApi")));

            services.AddSingleton<IMapper>(new Mapper(MapperConfig()));
            services.AddSingleton(configuration);
            services.AddHttpContextAccessor();
            // Each options class binds to the config section named after it. The Dingtalk robots
            // bind as a list from the DingtalkRobot section.
            services.Configure<CopyCrawlerConfig>(configuration.GetSection(nameof(CopyCrawlerConfig)));
            services.Configure<BingSubmissionConfig>(configuration.GetSection(nameof(BingSubmissionConfig)));
            services.Configure<SiteMapConfig>(configuration.GetSection(nameof(SiteMapConfig)));
            services.Configure<List<DingtalkRobot>>(configuration.GetSection(nameof(DingtalkRobot)));
            return services;
        }

        /// <summary>
        /// 建表：每个有主键的实体
        /// </summary>
        public static void InitTables(IServiceProvider services)
        {
            // The namespace filter uses StartsWith, so entity classes in nested namespaces such as
            // JAKMS_New are included.
            var entityTypes = typeof(Setting).Assembly.GetTypes()
                .Where(t => t.IsClass && t.Namespace!.StartsWith("Valrelio.ScheduledTaskSystem.Model.Entity")
                            && t.GetProperties().Any(p => p.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true))
                .ToArray();
            // The client is scoped, so it is resolved from a temporary scope that disposes it
            // afterwards.
            using var scope = services.CreateScope();
            scope.ServiceProvider.GetRequiredService<SqlSugarClient>().CodeFirst.InitTables(entityTypes);
        }

        /// <summary>
        /// Creates a new HttpClient for each named API. A missing config key yields null, and new
        /// Uri then throws ArgumentNullException at startup.
        /// </summary>
        private static HttpClient Http(IConfiguration configuration, string name) => new() { BaseAddress = new Uri(configuration[name]) };

        /// <summary>
        /// 只配置名称不同的映射
        /// </summary>
        private static TypeAdapterConfig MapperConfig()
        {
            var config = new TypeAdapterConfig();
            // ParentID maps to CategoryID for the index but to MainCategoryID for the DTO. Every
            // other same-named property is copied by Mapster's default name matching.
            config.NewConfig<ProductResponse, ProductIndex>()
                .Map(d => d.ProductID, s => s.PID).Map(d => d.PartNo, s => s.MFGPartNo).Map(d => d.CategoryID, s => s.ParentID);
            config.NewConfig<ProductResponse, ProductDto>()
                .Map(d => d.ProductID, s => s.PID).Map(d => d.PartNo, s => s.MFGPartNo).Map(d => d.MainCategoryID, s => s.ParentID);
            config.NewConfig<AttributeItem, AttributeDto>().Map(d => d.AttributeName, s => s.AttrName);
            config.NewConfig<AttributeValueItem, AttributeValueDto>().Map(d => d.Value, s => s.AttrValue);
            config.NewConfig<NoStockStatisticRecord, DailyNoStockProduct>().Map(d => d.Manufacturer, s => s.Brand);
            config.NewConfig<CustomCategory, PopularCategoryListItemDto>().Map(d => d.MainCategoryID, s => s.CategoryID);
            return config;
        }
    }
}
