using Quasar.Common.Userfiles;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddUserfiles(builder.Configuration);

var app = builder.Build();
app.UseUserfiles(app.Environment);

app.MapPost("/upload/{name}", async (string name, HttpRequest request, UserFilesProvider files) =>
{
    var saved = files.GetUniqueFilename(name);
    await files.Save(request.Body, saved);
    return saved;
});
app.MapGet("/text/{name}", (string name, UserFilesProvider files) => files.ReadAllText(name));

app.Run();
