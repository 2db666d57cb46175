/*
 * Builds the host from the module tree rooted at EwcHttpApiHostModule, maps the endpoints,
 * initializes the modules on the built provider and then serves requests.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Zalvotia.Ics.Ewc;

var builder = WebApplication.CreateBuilder(args);
var application = await builder.Services.AddApplicationAsync<EwcHttpApiHostModule>();
var app = builder.Build();
app.UseConfiguredEndpoints();
await application.InitializeAsync(app.Services);
await app.RunAsync();
