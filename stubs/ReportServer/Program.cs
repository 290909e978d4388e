// Stand-in for the crash-report server that DumperUploader posts to, for running and testing the
// uploader here. It serves only Report/Upload and Report/Attach and keeps every report in a folder
// of its own under the data folder given as --data (a new temp folder when none is given).
var builder = WebApplication.CreateBuilder(args);
string dataDir = builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
Directory.CreateDirectory(dataDir);
var app = builder.Build();
string[] fields = ["Version", "Error", "StackTraceHash", "ProductUserId"];

app.MapPost("/Report/Upload", async (HttpRequest request) =>
{
	var form = await request.ReadFormAsync();
	if (fields.Any(field => !form.ContainsKey(field)))
	{
		return Results.BadRequest();
	}
	var id = Guid.NewGuid().ToString();
	var reportDir = Directory.CreateDirectory(Path.Combine(dataDir, id)).FullName;
	foreach (var field in fields)
	{
		await File.WriteAllTextAsync(Path.Combine(reportDir, field), form[field]);
	}
	return Results.Json(id);
});

app.MapPost("/Report/Attach", async (HttpRequest request) =>
{
	var form = await request.ReadFormAsync();
	var file = form.Files["File"];
	var reportDir = Guid.TryParse(form["GUID"], out Guid id) ? Path.Combine(dataDir, id.ToString()) : null;
	if (reportDir == null || !Directory.Exists(reportDir))
	{
		return Results.NotFound();
	}
	if (file == null)
	{
		return Results.BadRequest();
	}
	using var stream = File.Create(Path.Combine(reportDir, Path.GetFileName(file.FileName)));
	await file.CopyToAsync(stream);
	return Results.Ok();
});

Console.WriteLine("Report data folder: " + dataDir);
app.Run();
