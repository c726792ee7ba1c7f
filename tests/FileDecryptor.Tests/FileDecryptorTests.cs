/*
 * Tests the command-line decryptor end to end. Each test writes an AES-GCM file, with a key
 * derived by PBKDF2, into a temporary folder. It then runs the built program in a separate dotnet
 * process with input path, password and extension, and checks the exit code, standard output and
 * the resulting file. xUnit builds a new instance for every test, so each test gets its own
 * folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

// Main ends every error with Environment.Exit, so each test runs the built program as its own
// process on files written into a temporary folder.
public class FileDecryptorTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("FileDecryptor").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    // Writes plain encrypted with password in the layout the program reads:
    // 16-byte salt, 12-byte nonce, ciphertext, 16-byte GCM tag.
    private string Encrypt(string name, byte[] plain, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        // The success tests pass only if the program derives the same 32-byte key from this salt,
        // iteration count and hash.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 310000, HashAlgorithmName.SHA256, 32);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using (var aesGcm = new AesGcm(key, tagSizeInBytes: 16))
            aesGcm.Encrypt(nonce, plain, cipher, tag);
        string path = Path.Combine(dir, name);
        // For a 3-byte plaintext this writes 16 + 12 + 3 + 16 = 47 bytes.
        File.WriteAllBytes(path, [.. salt, .. nonce, .. cipher, .. tag]);
        return path;
    }

    private static (int Exit, string Output) Run(params string[] args)
    {
        // Only standard output is captured, so every asserted message must reach stdout rather
        // than stderr.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FileDecryptor.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading to the end before WaitForExit keeps a full pipe buffer from blocking the child
        // while the test waits on it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void DecryptsBesideTheInputUnderTheNewExtension()
    {
        byte[] plain = RandomNumberGenerator.GetBytes(1000);
        string input = Encrypt("song.enc", plain, "secret");
        string output = Path.Combine(dir, "song.wav");

        // This test passes ".wav" with a dot and the others pass "wav", so both forms are expected
        // to yield song.wav.
        var (exit, text) = Run(input, "secret", ".wav");

        Assert.Equal(0, exit);
        // Trim drops the line ending the console adds.
        Assert.Equal("Decrypted successfully: " + output, text.Trim());
        Assert.Equal(plain, File.ReadAllBytes(output));
    }

    [Fact]
    public void WrongPasswordWritesNothing()
    {
        string input = Encrypt("song.enc", [1, 2, 3], "secret");

        var (exit, text) = Run(input, "wrong", "wav");

        Assert.Equal(1, exit);
        Assert.Contains("The authentication tag did not match", text);
        // The tag mismatch must be caught before any output file is created.
        Assert.False(File.Exists(Path.Combine(dir, "song.wav")));
    }

    [Fact]
    public void ExistingOutputIsNotOverwritten()
    {
        string input = Encrypt("song.enc", [1, 2, 3], "secret");
        string output = Path.Combine(dir, "song.wav");
        File.WriteAllText(output, "keep");

        var (exit, text) = Run(input, "secret", "wav");

        Assert.Equal(1, exit);
        Assert.Contains("output file already exists", text);
        Assert.Equal("keep", File.ReadAllText(output));
    }

    [Fact]
    public void FortyFourBytesIsTheSmallestFile()
    {
        string small = Path.Combine(dir, "small.enc");
        // 43 bytes is one short of salt, nonce and tag together.
        File.WriteAllBytes(small, new byte[43]);
        var (exit, text) = Run(small, "secret", "wav");
        Assert.Equal(1, exit);
        Assert.Contains("file is too small", text);

        string empty = Encrypt("empty.enc", [], "secret");
        // Empty plaintext gives 16 + 12 + 0 + 16 = 44 bytes, which must decrypt to an empty file.
        Assert.Equal(44, new FileInfo(empty).Length);
        Assert.Equal(0, Run(empty, "secret", "wav").Exit);
        Assert.Empty(File.ReadAllBytes(Path.Combine(dir, "empty.wav")));
    }

    [Fact]
    public void BadArgumentsExitWithOne()
    {
        var (exit, text) = Run(Path.Combine(dir, "missing.enc"), "secret", "wav");
        Assert.Equal(1, exit);
        Assert.Contains("file not found", text);

        (exit, text) = Run("only-one-argument");
        Assert.Equal(1, exit);
        Assert.StartsWith("Usage: FileDecryptor", text);
    }
}
