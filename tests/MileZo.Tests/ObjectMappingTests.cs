using AutoMapper;
using MileZo.AutoMappers;
using MileZo.WebApp.Hosting;

namespace MileZo.Tests;

public class ObjectMappingTests
{
    public class Order
    {
        public string Product { get; set; }

        public DateTimeOffset CreatedAt { get; set; }
    }

    public class OrderDto
    {
        public string Product { get; set; }

        public long CreatedAt { get; set; }
    }

    public class OrderView
    {
        public string Product { get; set; }
    }

    /// <summary>
    /// Discovered by every start; it only adds maps of these test types.
    /// </summary>
    public class OrderProfile : Profile
    {
        public OrderProfile()
        {
            this.CreateMap<Order, OrderDto, OrderView>();
        }
    }

    [Fact]
    public async Task The_mapper_maps_with_every_discovered_profile_timestamps_included()
    {
        await using var app = await TestApp.StartAsync<AppBuildOptions>();
        var mapper = app.Services.GetRequiredService<IMapper>();

        var createdAt = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var dto = mapper.Map<OrderDto>(new Order { Product = "book", CreatedAt = createdAt });
        Assert.Equal(("book", 1_700_000_000L), (dto.Product, dto.CreatedAt));
        Assert.Equal(createdAt, mapper.Map<Order>(dto).CreatedAt);
        Assert.Equal("book", mapper.Map<OrderView>(new Order { Product = "book" }).Product);
    }

    [Fact]
    public async Task RegisterModelMapperServices_gives_a_mapper_built_from_the_scanned_profiles()
    {
        await using var app = await TestApp.StartAsync<AppBuildOptions>(options =>
            options.ConfigureServices += (services, context, _) => ModelMapper.ModelMapperRegisterExtension.RegisterModelMapperServices(services, context));

        var configuration = app.Services.GetRequiredService<AutoMapper.IConfigurationProvider>();
        var mapper = configuration.CreateMapper();
        Assert.Equal(1_700_000_000L, mapper.Map<long>(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)));
        Assert.Equal("pen", mapper.Map<Order>(new OrderView { Product = "pen" }).Product);
    }
}
