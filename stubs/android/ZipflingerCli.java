// Stand-in for zipflinger-cli.jar (an Android build tool that can't be had here), written from its
// caller AAPUtilities.UpdateArchiveWithFiles: `java -jar zipflinger-cli.jar <archive> <entry>...`,
// run in the folder that holds the entries. Replaces those entries of the archive by the files and
// keeps every other entry, and each entry's compression method, as it was.
import java.io.*;
import java.nio.file.*;
import java.util.*;
import java.util.zip.*;

public class ZipflingerCli {
    public static void main(String[] args) throws IOException {
        if (args.length < 1) {
            System.err.println("usage: zipflinger-cli <archive> <entry>...");
            System.exit(2);
        }
        Path archive = Paths.get(args[0]);
        Set<String> replaced = new LinkedHashSet<>(Arrays.asList(args).subList(1, args.length));
        Path temp = Files.createTempFile(archive.toAbsolutePath().getParent(), "zipflinger", ".tmp");
        try (ZipFile in = new ZipFile(archive.toFile());
             ZipOutputStream out = new ZipOutputStream(Files.newOutputStream(temp))) {
            Set<String> written = new HashSet<>();
            for (ZipEntry entry : Collections.list(in.entries())) {
                byte[] data;
                if (replaced.contains(entry.getName())) {
                    data = Files.readAllBytes(Paths.get(entry.getName()));
                    written.add(entry.getName());
                } else {
                    try (InputStream stream = in.getInputStream(entry)) {
                        data = stream.readAllBytes();
                    }
                }
                write(out, entry.getName(), entry.getMethod(), data);
            }
            for (String name : replaced) {
                if (!written.contains(name))
                    write(out, name, ZipEntry.DEFLATED, Files.readAllBytes(Paths.get(name)));
            }
        } catch (IOException e) {
            Files.deleteIfExists(temp);
            throw e;
        }
        Files.move(temp, archive, StandardCopyOption.REPLACE_EXISTING);
    }

    static void write(ZipOutputStream out, String name, int method, byte[] data) throws IOException {
        ZipEntry entry = new ZipEntry(name);
        entry.setMethod(method);
        if (method == ZipEntry.STORED) {
            CRC32 crc = new CRC32();
            crc.update(data);
            entry.setSize(data.length);
            entry.setCompressedSize(data.length);
            entry.setCrc(crc.getValue());
        }
        out.putNextEntry(entry);
        out.write(data);
        out.closeEntry();
    }
}
