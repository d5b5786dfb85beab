// Stand-in for signflinger-cli.jar (an Android build tool that can't be had here), written from its
// caller AAPUtilities.SignWithSignflinger: `java -jar signflinger-cli.jar <folder> <output>
// <keystore> <alias>`, store password in KEYSTORE_PASS and key password in KEY_ALIAS_PASS. Zips the
// folder into the output and signs it with that key (a JAR signature).
import java.io.*;
import java.nio.file.*;
import java.security.*;
import java.security.cert.*;
import java.util.*;
import java.util.stream.*;
import java.util.zip.*;
import jdk.security.jarsigner.JarSigner;

public class SignflingerCli {
    public static void main(String[] args) throws Exception {
        if (args.length != 4) {
            System.err.println("usage: signflinger-cli <folder> <output> <keystore> <alias>");
            System.exit(2);
        }
        Path folder = Paths.get(args[0]);
        Path output = Paths.get(args[1]);
        String storePass = Objects.toString(System.getenv("KEYSTORE_PASS"), "");
        String keyPass = Objects.toString(System.getenv("KEY_ALIAS_PASS"), storePass);
        PrivateKey key;
        CertPath certPath;
        try (InputStream stream = Files.newInputStream(Paths.get(args[2]))) {
            KeyStore store = KeyStore.getInstance(KeyStore.getDefaultType());
            store.load(stream, storePass.toCharArray());
            key = (PrivateKey) store.getKey(args[3], keyPass.toCharArray());
            if (key == null)
                fail("no key '" + args[3] + "' in " + args[2]);
            certPath = CertificateFactory.getInstance("X.509").generateCertPath(Arrays.asList(store.getCertificateChain(args[3])));
        } catch (IOException | GeneralSecurityException e) {
            fail("cannot read the key: " + e.getMessage());
            return;
        }

        Path unsigned = Files.createTempFile("signflinger", ".zip");
        try {
            try (ZipOutputStream out = new ZipOutputStream(Files.newOutputStream(unsigned));
                 Stream<Path> files = Files.walk(folder)) {
                for (Path file : files.filter(Files::isRegularFile).sorted().collect(Collectors.toList())) {
                    out.putNextEntry(new ZipEntry(folder.relativize(file).toString().replace('\\', '/')));
                    Files.copy(file, out);
                    out.closeEntry();
                }
            }
            JarSigner signer = new JarSigner.Builder(key, certPath).build();
            try (ZipFile zip = new ZipFile(unsigned.toFile()); OutputStream out = Files.newOutputStream(output)) {
                signer.sign(zip, out);
            }
        } finally {
            Files.deleteIfExists(unsigned);
        }
    }

    static void fail(String message) {
        System.err.println("signflinger-cli: " + message);
        System.exit(1);
    }
}
