// Stand-in for bundletool-all-1.17.2.jar (served by no registry here), written from its callers in
// AAPUtilities, with just the commands they run:
//   dump manifest --bundle=<aab> --xpath=/manifest/@android:<attribute>
//   build-apks --bundle=<aab> --output=<apks> [--ks=... --ks-pass=pass:... --ks-key-alias=... --key-pass=pass:...] --local-testing
//   install-apks --apks=<apks> --device-id=<serial> --adb=<adb>
// It finds aapt2, zipalign and apksigner in the tool layout beside its own jar (Android/SDK/...).
import java.io.*;
import java.nio.file.*;
import java.util.*;
import java.util.zip.*;

public class BundleTool {
    static final Map<String, String> options = new HashMap<>();

    public static void main(String[] args) throws Exception {
        for (String arg : args)
            if (arg.startsWith("--"))
                options.put(arg.substring(2).split("=", 2)[0], arg.contains("=") ? arg.split("=", 2)[1] : "");
        String command = args.length > 0 ? args[0] : "";
        if (command.equals("dump") && args.length > 1 && args[1].equals("manifest"))
            dumpManifest();
        else if (command.equals("build-apks"))
            buildApks();
        else if (command.equals("install-apks"))
            installApks();
        else
            fail("unsupported command: " + String.join(" ", args));
    }

    static String option(String name) {
        String value = options.get(name);
        if (value == null || value.isEmpty())
            fail("missing --" + name);
        return value;
    }

    static void fail(String message) {
        System.err.println("bundletool: " + message);
        System.exit(1);
    }

    static byte[] readEntry(ZipFile zip, String name) throws IOException {
        ZipEntry entry = zip.getEntry(name);
        if (entry == null)
            fail("'" + name + "' not found in " + zip.getName());
        try (InputStream in = zip.getInputStream(entry)) {
            return in.readAllBytes();
        }
    }

    static void dumpManifest() throws IOException {
        String xpath = option("xpath");
        String prefix = "/manifest/@android:";
        if (!xpath.startsWith(prefix))
            fail("unsupported xpath: " + xpath);
        byte[] manifest;
        try (ZipFile bundle = new ZipFile(option("bundle"))) {
            manifest = readEntry(bundle, "base/manifest/AndroidManifest.xml");
        }
        // XmlNode.element (1) -> XmlElement.attribute (4) -> XmlAttribute.name (2), .value (3)
        for (byte[] element : Proto.fields(manifest, 1))
            for (byte[] attribute : Proto.fields(element, 4))
                if (Proto.string(attribute, 2).equals(xpath.substring(prefix.length()))) {
                    System.out.println(Proto.string(attribute, 3));
                    return;
                }
        fail("no attribute matches " + xpath);
    }

    static Path toolsDirectory() throws Exception {
        return Paths.get(BundleTool.class.getProtectionDomain().getCodeSource().getLocation().toURI()).getParent();
    }

    static void run(String... command) throws Exception {
        Process process = new ProcessBuilder(command).inheritIO().start();
        if (process.waitFor() != 0)
            fail(command[0] + " exited with " + process.exitValue());
    }

    static void add(ZipOutputStream out, String name, byte[] data) throws IOException {
        ZipEntry entry = new ZipEntry(name);
        if (name.endsWith(".so")) {
            CRC32 crc = new CRC32();
            crc.update(data);
            entry.setMethod(ZipEntry.STORED);
            entry.setSize(data.length);
            entry.setCrc(crc.getValue());
        }
        out.putNextEntry(entry);
        out.write(data);
        out.closeEntry();
    }

    static void buildApks() throws Exception {
        Path buildTools = toolsDirectory().resolve("SDK/build-tools/34.0.0");
        Path work = Files.createTempDirectory("bundletool");
        Path protoApk = work.resolve("proto.apk"), binaryApk = work.resolve("binary.apk");
        Path unsignedApk = work.resolve("unsigned.apk"), apk = work.resolve("base-master.apk");
        try (ZipFile bundle = new ZipFile(option("bundle"))) {
            List<? extends ZipEntry> entries = Collections.list(bundle.entries());
            try (ZipOutputStream out = new ZipOutputStream(Files.newOutputStream(protoApk))) {
                add(out, "AndroidManifest.xml", readEntry(bundle, "base/manifest/AndroidManifest.xml"));
                for (ZipEntry entry : entries)
                    if (entry.getName().equals("base/resources.pb") || entry.getName().startsWith("base/res/"))
                        add(out, entry.getName().substring("base/".length()), readEntry(bundle, entry.getName()));
            }
            run(buildTools.resolve("aapt2").toString(), "convert", "--output-format", "binary", "-o", binaryApk.toString(), protoApk.toString());
            try (ZipOutputStream out = new ZipOutputStream(Files.newOutputStream(unsignedApk));
                 ZipFile binary = new ZipFile(binaryApk.toFile())) {
                for (ZipEntry entry : Collections.list(binary.entries()))
                    add(out, entry.getName(), readEntry(binary, entry.getName()));
                for (ZipEntry entry : entries) {
                    String name = entry.getName();
                    if (entry.isDirectory())
                        continue;
                    if (name.startsWith("base/lib/") || name.startsWith("base/assets/"))
                        add(out, name.substring("base/".length()), readEntry(bundle, name));
                    else if (name.startsWith("base/dex/"))
                        add(out, name.substring("base/dex/".length()), readEntry(bundle, name));
                    else if (name.startsWith("base/root/"))
                        add(out, name.substring("base/root/".length()), readEntry(bundle, name));
                }
            }
        }
        run(buildTools.resolve("zipalign").toString(), "-p", "-f", "4", unsignedApk.toString(), apk.toString());
        run(buildTools.resolve("apksigner").toString(), "sign", "--ks", option("ks"), "--ks-pass", option("ks-pass"),
            "--ks-key-alias", option("ks-key-alias"), "--key-pass", option("key-pass"), apk.toString());
        try (ZipOutputStream out = new ZipOutputStream(Files.newOutputStream(Paths.get(option("output"))))) {
            add(out, "splits/base-master.apk", Files.readAllBytes(apk));
        }
    }

    static void installApks() throws Exception {
        try (ZipFile apks = new ZipFile(option("apks"))) {
            for (ZipEntry entry : Collections.list(apks.entries())) {
                if (!entry.getName().endsWith(".apk"))
                    continue;
                Path apk = Files.createTempFile("bundletool", ".apk");
                Files.write(apk, readEntry(apks, entry.getName()));
                try {
                    run(option("adb"), "-s", option("device-id"), "install", apk.toString());
                } finally {
                    Files.deleteIfExists(apk);
                }
            }
        }
    }

    /** Reads the protobuf wire format: the length-delimited fields of a message by number. */
    static class Proto {
        static List<byte[]> fields(byte[] message, int number) {
            List<byte[]> found = new ArrayList<>();
            int[] position = {0};
            while (position[0] < message.length) {
                long key = varint(message, position);
                int wireType = (int) (key & 7);
                if (wireType == 0)
                    varint(message, position);
                else if (wireType == 1)
                    position[0] += 8;
                else if (wireType == 5)
                    position[0] += 4;
                else if (wireType == 2) {
                    int length = (int) varint(message, position);
                    if (key >>> 3 == number)
                        found.add(Arrays.copyOfRange(message, position[0], position[0] + length));
                    position[0] += length;
                } else
                    throw new IllegalArgumentException("unsupported wire type " + wireType);
            }
            return found;
        }

        static String string(byte[] message, int number) {
            List<byte[]> values = fields(message, number);
            return values.isEmpty() ? "" : new String(values.get(values.size() - 1), java.nio.charset.StandardCharsets.UTF_8);
        }

        static long varint(byte[] data, int[] position) {
            long value = 0;
            for (int shift = 0; ; shift += 7) {
                byte b = data[position[0]++];
                value |= (long) (b & 0x7f) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
        }
    }
}
