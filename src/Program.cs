/*
 * Starts the web host by registering controllers and the settings, reader and embedded-resource
 * services, with CORS open to any origin. It serves the embedded index.html at the root path and
 * for every route that no controller or static file matches. If index.html is not embedded,
 * startup prints the available resource names and exits before the host runs.
 */
using GardeLia.Services;
using System.Reflection;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddControllers();

        // Регистрация сервисов для DI
        builder.Services.AddScoped<ISettingsService, SettingsService>();
        // Registered as scoped, so each request builds a new ReaderService, which reads settings
        // and creates a reader in its constructor.
        builder.Services.AddScoped<IReaderService, ReaderService>();

        // Регистрация сервиса встроенных ресурсов
        builder.Services.AddSingleton<IEmbeddedResourceService, EmbeddedResourceService>();

        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                policy.AllowAnyOrigin()
                      .AllowAnyHeader()
                      .AllowAnyMethod();
            });
        });

        var app = builder.Build();

        // Загружаем index.html как встроенный ресурс
        var embeddedResourceService = app.Services.GetRequiredService<IEmbeddedResourceService>();
        // The page is read once at startup, and that same string is served to every request below.
        var htmlContent = embeddedResourceService.GetResource("index.html");

        if (string.IsNullOrEmpty(htmlContent))
        {
            Console.WriteLine("⚠️ index.html не найден как встроенный ресурс");
            Console.WriteLine("Доступные ресурсы:");
            foreach (var name in embeddedResourceService.GetResourceNames())
            {
                Console.WriteLine($"  - {name}");
            }
            return;
        }

        // Static files come from the assembly's embedded resources rather than from a folder on
        // disk.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.EmbeddedFileProvider(
                Assembly.GetExecutingAssembly())
        });

        app.UseRouting();
        app.MapControllers();
        app.UseCors();

        // Роутинг для главной страницы
        app.MapGet("/", async context =>
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(htmlContent);
        });

        // Fallback для SPA
        app.MapFallback(async context =>
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(htmlContent);
        });

        app.Run();
    }
}
