/*
 * Decrypts one file laid out as a 16-byte salt, a 12-byte nonce, then AES-GCM ciphertext ending in
 * a 16-byte tag. The password is stretched by PBKDF2 into a 256-bit key, decryption checks the
 * tag, and the plaintext is written beside the input under the requested extension. Each failure
 * prints a message and exits with code 1.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal class Program
{
    private static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("Usage: FileDecryptor <fileName> <password> <outputExtension>");
            Console.WriteLine("  fileName        : path to the .enc file to decrypt");
            Console.WriteLine("  password        : decryption password");
            Console.WriteLine("  outputExtension : extension for the decrypted output (e.g. wav, mp3)");
            Environment.Exit(1);
        }

        string inputFile  = args[0];
        string password   = args[1];
        string outputExt  = args[2].TrimStart('.');

        if (!File.Exists(inputFile))
        {
            Console.WriteLine("Error: file not found — " + inputFile);
            Environment.Exit(1);
        }

        // Initialised because the compiler does not treat Environment.Exit in the catch as leaving
        // the method, so the variable would otherwise be unassigned below.
        byte[] allBytes = Array.Empty<byte>();
        try
        {
            allBytes = File.ReadAllBytes(inputFile);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: could not read file — " + e.Message);
            Environment.Exit(1);
        }

        // 44 is salt plus nonce plus tag, so a file holding only a tag after the header is the
        // smallest accepted input.
        if (allBytes.Length < 44)
        {
            Console.WriteLine("Error: file is too small to be a valid .enc file.");
            Console.WriteLine($"  Expected at least {16 + 12 + 16} bytes, found {allBytes.Length}.");
            Console.WriteLine("  The file may be corrupted or was not created by this system.");
            Environment.Exit(1);
        }

        // For a 100-byte file the salt is bytes 0–15 and the nonce is bytes 16–27. Bytes 28–99
        // form a 72-byte segment whose first 56 bytes are cipher data and whose last 16 are the
        // tag.
        byte[] salt       = allBytes[..16];
        byte[] nonce      = allBytes[16..28];
        byte[] ciphertext = allBytes[28..];

        // ciphertext must be at least 16 bytes (GCM tag length)
        if (ciphertext.Length < 16)
        {
            Console.WriteLine("Error: file header appears valid but the ciphertext segment is missing.");
            Console.WriteLine("  The file is likely truncated or corrupted.");
            Environment.Exit(1);
        }

        byte[] cipherBytes = ciphertext[..^16];
        byte[] tagBytes    = ciphertext[^16..];

        // Derive key
        byte[] key = new byte[32];
        try
        {
            // The salt, iteration count, hash and 32-byte key length must match what produced the
            // file, or the derived key differs and the tag check fails.
            Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                key,
                iterations: 310000,
                hashAlgorithm: HashAlgorithmName.SHA256
            );
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: key derivation failed — " + e.Message);
            Environment.Exit(1);
        }

        // GCM output is as long as its input, so 56 cipher bytes give 56 plaintext bytes.
        byte[] plainBytes = new byte[cipherBytes.Length];

        try
        {
            // This tag size must equal the 16 bytes split off as tagBytes.
            using var aesGcm = new AesGcm(key, tagSizeInBytes: 16);
            // A wrong password yields a wrong key, which surfaces only here as a tag mismatch.
            aesGcm.Decrypt(nonce, cipherBytes, tagBytes, plainBytes);
        }
        catch (AuthenticationTagMismatchException)
        {
            Console.WriteLine("Error: decryption failed — the password is incorrect or the file is corrupted.");
            Console.WriteLine("  The authentication tag did not match. No output file was written.");
            CryptographicOperations.ZeroMemory(key);
            Environment.Exit(1);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: decryption failed — " + e.Message);
            CryptographicOperations.ZeroMemory(key);
            Environment.Exit(1);
        }

        // Zero the key immediately after use
        CryptographicOperations.ZeroMemory(key);

        // Strip any existing extension and append the requested one
        string outputFile = Path.ChangeExtension(inputFile, outputExt);

        if (File.Exists(outputFile))
        {
            Console.WriteLine("Error: output file already exists — " + outputFile);
            Console.WriteLine("  Delete or rename it and try again.");
            Environment.Exit(1);
        }

        try
        {
            File.WriteAllBytes(outputFile, plainBytes);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error: could not write output file — " + e.Message);
            Environment.Exit(1);
        }

        Console.WriteLine("Decrypted successfully: " + outputFile);
    }
}
