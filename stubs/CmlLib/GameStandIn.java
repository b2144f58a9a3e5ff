// Stand-in for the Minecraft client that the CmlLib stand-in starts in java's source-file mode. The game
// is not rebuilt: this prints what the launcher gave it, asks the launcher's pipe for a join ticket
// the way the runtime mod does, prints the answer and exits.
import java.io.*;
import java.net.UnixDomainSocketAddress;
import java.nio.channels.Channels;
import java.nio.channels.SocketChannel;
import java.nio.charset.StandardCharsets;
import java.security.SecureRandom;
import java.util.Base64;

public class GameStandIn {
    public static void main(String[] args) throws Exception {
        System.out.println("[oyun] argümanlar: " + String.join(" ", args));
        System.out.println("[oyun] RAM üst sınırı: " + Runtime.getRuntime().maxMemory() / (1024 * 1024) + " MB");
        System.out.println("[oyun] mods klasörü: " + System.getProperty("fabric.modsFolder"));
        String pipe = System.getenv("SOLDEVIK_IPC_PIPE");
        byte[] challenge = new byte[24];
        new SecureRandom().nextBytes(challenge);
        String request = String.join("\t", "AUTH", System.getenv("SOLDEVIK_IPC_SECRET"), System.getenv("GARROTIA_USERNAME"),
            System.getenv("TELLAVIA_BUILD_SHA256"), Base64.getUrlEncoder().withoutPadding().encodeToString(
                ("server-challenge-" + Base64.getEncoder().encodeToString(challenge)).getBytes(StandardCharsets.UTF_8))) + "\n";
        // .NET serves a named pipe on Unix as a socket under /tmp with this prefix.
        try (SocketChannel channel = SocketChannel.open(UnixDomainSocketAddress.of("/tmp/CoreFxPipe_" + pipe))) {
            OutputStream out = Channels.newOutputStream(channel);
            // The launcher may answer and close before reading, so a failed write still reads its answer.
            try { out.write(request.getBytes(StandardCharsets.US_ASCII)); out.flush(); } catch (IOException ignored) { }
            BufferedReader in = new BufferedReader(new InputStreamReader(Channels.newInputStream(channel), StandardCharsets.US_ASCII));
            System.out.println("[oyun] launcher yanıtı: " + in.readLine());
        }
    }
}
