using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using MileZo.AspNet.WebApis.Exceptions;

namespace MileZo.Example;

[ApiController]
[Route("api/sample")]
public class SampleController : ControllerBase
{
    [HttpGet("hello")]
    public object Hello(string name = "world") => new { greeting = $"Hello, {name}!" };

    [HttpPost("orders")]
    public OrderModel CreateOrder(OrderModel order) => order;

    [HttpGet("orders/{id}")]
    public OrderModel GetOrder(int id) => throw ApiContractErrors.NotFound("Order not found", $"No order with id {id}");
}

public class OrderModel
{
    [Required]
    public string Product { get; set; }

    public int Quantity { get; set; }
}
