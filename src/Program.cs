/*
 * Registers MicroPlumberd, antiforgery and the booking services, maps the booking endpoints and
 * runs the web host.
 */
using EvraNix.Booking;
using EvraNix.Booking.Api;
using MicroPlumberd;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddPlumber();
builder.Services.AddAntiforgery();
builder.Services.AddBooking(builder.Configuration);

var app = builder.Build();
app.MapBookingEndpoints();
app.Run();
