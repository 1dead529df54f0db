/*
 * Builds the MAUI app with App as root, and draws CustomMap controls through CustomMapHandler.
 */
using RensaZa.Views;

namespace RensaZa
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureMauiHandlers(handlers => handlers.AddHandler<CustomMap, CustomMapHandler>());
            return builder.Build();
        }
    }
}
