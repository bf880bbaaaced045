// Stand-in for the licence server, which can't be had here: a SignalR hub at /userhub
// that prints each request it receives and always refuses the licence.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<UserHub>("/userhub");
app.Run();

public class UserHub : Hub
{
    public async Task OnInitializationRequest(JsonElement registrationData)
    {
        Console.WriteLine($"OnInitializationRequest {registrationData}");
        await Clients.Caller.SendAsync("OnInitializationResponse", false, registrationData.GetProperty("hardwareId").GetString(), 0);
    }

    public async Task OnValidationRequest(string hardwareId, string productName)
    {
        Console.WriteLine($"OnValidationRequest {hardwareId} {productName}");
        await Clients.Caller.SendAsync("OnValidationResponse", false, hardwareId);
    }

    public void OnGetClientAppStatistic(string productName, JsonElement state)
    {
        Console.WriteLine($"OnGetClientAppStatistic {productName} {state}");
    }
}
