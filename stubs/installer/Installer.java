// Stands in for the Forge and NeoForge installers (not rebuilt): given --installClient <dir>, it writes the
// version.json it carries (tests/run puts one in each installer jar) into <dir>/versions/<id>/<id>.json.
// Like the real installers, it refuses a folder without launcher_profiles.json.
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.Arrays;
import java.util.regex.Matcher;
import java.util.regex.Pattern;

public class Installer {
    public static void main(String[] args) throws Exception {
        Path dir = Path.of(args[Arrays.asList(args).indexOf("--installClient") + 1]);
        if (!Files.exists(dir.resolve("launcher_profiles.json"))) {
            System.err.println("There is no minecraft launcher profile in " + dir);
            System.exit(1);
        }
        byte[] json = Installer.class.getResourceAsStream("/version.json").readAllBytes();
        Matcher idMatch = Pattern.compile("\"id\"\\s*:\\s*\"([^\"]+)\"").matcher(new String(json, StandardCharsets.UTF_8));
        idMatch.find();
        Path target = dir.resolve("versions").resolve(idMatch.group(1)).resolve(idMatch.group(1) + ".json");
        Files.createDirectories(target.getParent());
        Files.write(target, json);
        System.out.println("Installed " + idMatch.group(1));
    }
}
