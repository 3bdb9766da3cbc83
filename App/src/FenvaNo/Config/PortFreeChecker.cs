using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace FenvaNo.Config;

/// <summary>
/// Probes each configured subservice port with a TCP connect; a completed connect means something
/// already listens there.
/// </summary>
public static class PortFreeChecker
    {
        /// <returns>
        /// true  → si CUALQUIER subservicio tiene un puerto en uso
        /// false → en caso contrario
        /// </returns>
        public static async Task<bool> CheckPortsInUseAsync(IConfiguration configuration)
        {
            // Stays false for an empty or missing services section.
            bool anyInUse = false;

            // 1) Recorremos todos los subservicios bajo "ThisService:Services"
            var services = configuration.GetSection("ThisService:Services").GetChildren();
            foreach (var svc in services)
            {
                // El nombre del servicio es la Key (p. ej. "net_access_control_service")
                // y la URL está en svc["url"]
                var url = svc["url"];
                // Services without a url are skipped and never count as in use.
                if (string.IsNullOrEmpty(url))
                    continue;

                // 2) Sustituimos en la URL las direcciones “locales” por algo válido para HttpClient
                //    Ej.: "http://0.0.0.0:5000"  → "http://localhost:5000"
                //          "https://*:5001"     → "https://localhost:5001"
                var normalizedUrl = url
                    .Replace("://0.0.0.0", "://localhost", StringComparison.OrdinalIgnoreCase)
                    .Replace(":0.0.0.0",   ":localhost",   StringComparison.OrdinalIgnoreCase)
                    .Replace("://*",        "://localhost", StringComparison.OrdinalIgnoreCase)
                    .Replace(":*",          ":localhost",   StringComparison.OrdinalIgnoreCase);

                // An unparseable URL or one without a positive port is logged and skipped instead
                // of aborting the check.
                if (!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var uri) || uri.Port <= 0)
                {
                    Log.Warning("El valor del Key:{service} con el retorna {origUrl} no se reconoce como URI válida; no se verifica.", url);
                    continue;
                }

                string host = uri.Host;
                string checkHost;
                // Local and wildcard hosts are probed on the loopback address 127.0.0.1.
                if (host == "localhost" || host == "0.0.0.0" || host == "*")
                {
                    checkHost = "127.0.0.1";
                }
                else
                {
                    checkHost = host;
                }

                int port = uri.Port;

                // 3) Hacemos el TCP-connect
                using var tcp = new TcpClient();
                // Only a completed connect sets anyInUse; timeouts and socket errors both count as
                // free.
                try
                {
                    // The 500 ms cap bounds the check: four silent services take at most about two
                    // seconds.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    await tcp.ConnectAsync(checkHost, port, cts.Token);
                    // ¡Si llegamos aquí, el puerto está ocupado!
                    Log.Error("Ya tenemos un {ServiceKey} ejecutándose en {Host}:{Port}. Si “extiss” sigue arrojando este error, reinicie su ordenador e inténtelo de nuevo.",
                        svc.Key, url, checkHost, port);
                    anyInUse = true;
                    // No rompemos el foreach: queremos loguear TODOS los puertos ocupados,
                    // en lugar de abortar en el primero.
                }
                catch (OperationCanceledException)
                {
                    // Timeout: nadie respondió => puerto libre
                    Log.Information("Puerto libre para {ServiceKey}: http://{Host}:{Port}", svc.Key, checkHost, port);
                }
                catch (SocketException)
                {
                    // Error de red genérico => lo tomamos como puerto libre
                    Log.Information("Question on port for {ServiceKey} ({Host}:{Port}) — SocketException. LIBERE EL PUERTO Y VUELVA A ARRANCAR EXTISS.",
                        svc.Key, checkHost, port);
                }
            }

            return anyInUse;
        }
    }
