// Stands in for the Java GUI application that the launcher carries: it prints on one line the two
// properties that the launcher passes (classifier and threads), its maximum heap in MiB and its
// working folder, then returns.
import java.util.TreeSet;

public class Main {
    public static void main(String[] args) {
        StringBuilder line = new StringBuilder();
        for (String key : new TreeSet<>(System.getProperties().stringPropertyNames()))
            if (key.endsWith(".classifier") || key.endsWith(".threads"))
                line.append(key.substring(key.lastIndexOf('.') + 1)).append('=').append(System.getProperty(key)).append(' ');
        line.append("maxHeapMiB=").append(Runtime.getRuntime().maxMemory() / (1024 * 1024));
        line.append(" dir=").append(System.getProperty("user.dir"));
        System.out.println(line);
    }
}
