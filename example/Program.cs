/*
 * Registers a JavaScript service for orders, gives scripts a tax callback and a shipping global,
 * then prints one order priced by a script.
 */
using System;
using Galvaza.Shared.JavaScript;
using Microsoft.Extensions.DependencyInjection;

using var scope = new ServiceCollection()
    .AddLogging()
    .AddJavaScriptService<Order, Order>()
    .BuildServiceProvider()
    .CreateScope();

var service = scope.ServiceProvider.GetRequiredService<IJavaScriptService<Order, Order>>()
    .RegisterCallback("tax", new Func<double, double>(amount => amount * 0.2))
    .SetGlobalValue("shipping", 5.0);

// The order reaches the script as the JSON string input, and the script's last value comes back as
// an Order: 20 + 4 + 5 gives 29.
var order = service.Evaluate(new Order { Item = "book", Amount = 20 }, """
    var order = JSON.parse(input);
    order.Amount = order.Amount + tax(order.Amount) + shipping;
    JSON.stringify(order);
    """);
Console.WriteLine($"{order.Item}: {order.Amount}");

public class Order
{
    public string Item { get; set; } = "";
    public double Amount { get; set; }
}
