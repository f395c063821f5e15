// Stands in for the game: Minecraft's client jar is not rebuilt here. tests/run compiles this class, the mainClass
// that version JSONs name, into stubs/build/client.jar, which the stand-in server serves as the client jar.
// It prints each argument it gets on its own line and exits 0.
package net.minecraft.client.main;

public class Main {
    public static void main(String[] args) {
        for (String a : args) System.out.println(a);
        System.exit(0);
    }
}
