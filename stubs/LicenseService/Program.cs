// Stand-in for the licensing service, not the service itself: it refuses every request with
// status 403, so every licence, trial and voucher check fails and the protected features stay locked.
var app = WebApplication.CreateBuilder(args).Build();

app.Run(context => Results.Json(
        new { success = false, active = false, message = "This licensing service stand-in refuses every request." },
        statusCode: StatusCodes.Status403Forbidden)
    .ExecuteAsync(context));

app.Run("http://127.0.0.1:5080");
