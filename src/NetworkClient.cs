/*
 * Connects once to the local machine on the default directory port, sends one fixed greeting
 * string when the connection comes up, and then logs every data reply it receives. Start opens the
 * connection, Update ticks the driver each frame and drains its events, and OnDestroy disposes the
 * driver.
 */
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public class NetworkClient : MonoBehaviour
{
    private NetworkDriver driver;
    private NetworkConnection connection;
    private bool sentHello;

    private void Start()
    {
        driver = NetworkDriver.Create();
        NetworkEndpoint endpoint = NetworkEndpoint.LoopbackIpv4.WithPort(NetworkConstants.Port);
        connection = driver.Connect(endpoint);
    }

    private void OnDestroy()
    {
        if (driver.IsCreated)
            driver.Dispose();
    }
    private void Update()
    {
        // The driver has to be ticked before events are popped; otherwise no Connect or Data
        // events ever show up.
        driver.ScheduleUpdate().Complete();
        if (!connection.IsCreated)
            return;
        NetworkEvent.Type cmd;
        while ((cmd = connection.PopEvent(driver, out var stream)) != NetworkEvent.Type.Empty)
        {
            // The sentHello flag means the greeting goes out at most once, even if a second
            // Connect event arrives.
            if (cmd == NetworkEvent.Type.Connect && !sentHello)
            {
                Debug.Log("[Client] Connected to host, sending Hello.");
                driver.BeginSend(connection, out var writer);
                writer.WriteFixedString128(new FixedString128Bytes("Hello Server"));
                driver.EndSend(writer);
                sentHello = true;
            }
            else if (cmd == NetworkEvent.Type.Data)
            {
                // Each data event is read as a single FixedString128, the same format the greeting
                // is written in.
                FixedString128Bytes reply = stream.ReadFixedString128();
                Debug.Log($"[Client] Recived reply: {reply}");
            }
        }
    }
}
