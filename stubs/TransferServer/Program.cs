// 替身：代替文件传输工具所连接的服务器（真正的服务器在这里无法获得）。
// 只实现 FgcHttpHelper 调用的登录、上传、下载，文件存放在 --root 文件夹下。
// 启动：dotnet run --project stubs/TransferServer -- --urls http://127.0.0.1:5080 --root <文件夹> --user <用户名> --password <密码>
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);
string root = Path.GetFullPath(app.Configuration["root"]);
string user = app.Configuration["user"];
string password = app.Configuration["password"];
string token = BitConverter.ToString(MD5.HashData(Encoding.UTF8.GetBytes($"{user},{password}")));

//服务器路径 /opt/x/a.txt 对应 <root>/opt/x/a.txt
string LocalPath(HttpRequest request) => Path.Combine(root, request.Query["path"].ToString().TrimStart('/'));
bool Authorized(HttpRequest request) => request.Query["userName"] == user && request.Query["token"] == token;

app.MapPost("/FileTransfer/Login", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return form["userName"] == user && form["password"] == password
        ? Results.Text(OperatingSystem.IsWindows().ToString())
        : Results.Unauthorized();
});

app.MapPost("/FileTransfer/Upload", async (HttpRequest request) =>
{
    if (!Authorized(request))
    {
        return Results.Unauthorized();
    }
    string path = LocalPath(request);
    if (File.Exists(path) && !bool.Parse(request.Query["overwrite"]))
    {
        return Results.Conflict();
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    using (var file = File.Create(path))
    {
        await request.Body.CopyToAsync(file);
    }
    return Results.Ok();
});

app.MapGet("/FileTransfer/Download", (HttpRequest request) =>
{
    if (!Authorized(request))
    {
        return Results.Unauthorized();
    }
    string path = LocalPath(request);
    return File.Exists(path) ? Results.File(path) : Results.NotFound();
});

app.Run();
