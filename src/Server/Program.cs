using Fleck;
using Garvoro;
using IxvaNia.IO;

namespace IxvaNia
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // A non-numeric argument makes int.Parse throw before the server starts.
            int port = args.Length > 0 ? int.Parse(args[0]) : 20111;
            string location = $"ws://127.0.0.1:{port}";

            using var server = new WebSocketServer(location);
            server.Start(socket =>
            {
                // 세션은 소켓의 메시지와 종료에 스스로 연결되고, 소켓이 닫히면 해제됩니다.
                socket.OnOpen = () =>
                {
                    // Paths match exactly, so a trailing slash falls to default and is closed.
                    switch (socket.ConnectionInfo.Path)
                    {
                        case "/scratch/serial":
                            new SerialPortSession(socket);
                            break;
                        case "/scratch/flashdrive":
                            new FlashDriveSession(socket);
                            break;
                        case "/scratch/compile":
                            new GccCompileSession(socket);
                            break;
                        case "/scratch/upload":
                            new McuUploadSession(socket);
                            break;
                        default:
                            socket.Close();
                            break;
                    }
                };
            });

            Console.WriteLine($"Listening on {location}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
