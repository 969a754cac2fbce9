/*
 * Runs the built program end to end against a local FTP server and checks the result. Each test
 * lays out the server files with a GO or NOGO flag and usually starts the server. It then
 * configures the run from that server, starts the program with an argument, and inspects the
 * server log, the local files, the uploaded log and whether the main program started. Each test
 * instance owns one server and one run.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EvviZa.Tests
{
    /// <summary>
    /// The built program run as a process from its folder, against pyftpdlib.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Only this argument makes the program do any work; every other value exits with code 0,
        /// as the first theory checks.
        /// </summary>
        private const string Argument = "r4cj1nNyMjE=";
        /// <summary>
        /// The program writes this file when a run fails, and a successful run removes it.
        /// </summary>
        private const string ErrorFile = "3PQVYlgbHJI=";
        private readonly FtpServer _server = new FtpServer();
        private readonly ProgramRun _run = new ProgramRun();

        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so the run and the
        /// server never outlive one test.
        /// </summary>
        public void Dispose()
        {
            _run.Dispose();
            _server.Dispose();
        }

        [Theory]
        [InlineData("wrong")]
        [InlineData("")]
        public void AnyOtherArgumentExitsWithoutTouchingTheServer(string argument)
        {
            ProgramRun.LayOut(_server, "GO");
            _server.Start();
            _run.Configure(_server);

            Assert.Equal(0, _run.Start(argument));

            // USER is the FTP login command, so its absence in the server log proves the program
            // never logged in.
            Assert.DoesNotContain("USER", _server.Log);
            Assert.False(_run.MainProgramStarted(2));
            Assert.Equal("old local copy of k0mZCg8iWkA=", _run.Read("k0mZCg8iWkA="));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AMissingOrCorruptConfigurationWritesTheErrorFile(bool corrupt)
        {
            ProgramRun.LayOut(_server, "GO");
            _server.Start();
            if (corrupt)
            {
                _run.Configure(_server);
                byte[] data = File.ReadAllBytes(_run.PathOf("v6BarfNdYQw="));
                // Inverting every bit of one byte leaves the configuration file present but no
                // longer valid.
                data[40] ^= 0xFF;
                File.WriteAllBytes(_run.PathOf("v6BarfNdYQw="), data);
            }

            _run.Start(Argument);

            Assert.NotNull(_run.Read(ErrorFile));
            Assert.DoesNotContain("USER", _server.Log);
            Assert.Equal("old local copy of 6FnDnIvKKdo=", _run.Read("6FnDnIvKKdo="));
            Assert.False(_run.MainProgramStarted(2));
        }

        [Fact]
        public void AGoRunUpdatesTheFilesUploadsTheUsageLineAndStartsTheMainProgram()
        {
            ProgramRun.LayOut(_server, "GO");
            _server.Start();
            _run.Configure(_server);
            // A stale error file from an earlier run must be gone after a successful run, as
            // checked below.
            File.WriteAllText(_run.PathOf(ErrorFile), "left by an earlier run");

            _run.Start(Argument);

            foreach (string name in ProgramRun.Files)
                Assert.Equal("server copy of " + name + "\n", _run.Read(name));
            foreach (string name in new[] { "ZY7um1ytW6E=", "9BY5SVZj2UU=", "PkSZVbJS6rM=", "OldsVReXjU4=", "+aFrqB9gnSU=", ErrorFile })
                Assert.Null(_run.Read(name));
            Assert.True(_run.MainProgramStarted(10));
            string[] logs = Directory.GetFiles(_server.PathOf("update/LtlWrmuXdAU="));
            string log = Assert.Single(logs);
            // The uploaded log has ten fields joined by '^': seven fixed ones including the
            // machine name, an eighth that is not checked, then 42 and the formula.
            Assert.EndsWith("kC6y99xywVI=alphanL7BaanMCHY=", log);
            string[] fields = File.ReadAllText(log).TrimEnd().Split('^');
            Assert.Equal(10, fields.Length);
            Assert.Equal(new[] { "Stamps", "7.2", "alpha", "beta", "gamma", "d", Environment.MachineName }, fields.Take(7));
            Assert.Equal(new[] { "42", "SUM(A1:A9)" }, fields.Skip(8));
        }

        [Fact]
        public void ANoGoRunUpdatesTheFilesWithoutUploadingALog()
        {
            ProgramRun.LayOut(_server, "NOGO");
            _server.Start();
            _run.Configure(_server);

            _run.Start(Argument);

            Assert.Equal("server copy of KV4i1NgXmIc=\n", _run.Read("KV4i1NgXmIc="));
            // With NOGO the files are still updated and the main program still starts, but nothing
            // is uploaded.
            Assert.Empty(Directory.GetFiles(_server.PathOf("update/LtlWrmuXdAU=")));
            Assert.Null(_run.Read(ErrorFile));
            Assert.True(_run.MainProgramStarted(10));
        }

        [Theory]
        [InlineData("server stopped")]
        [InlineData("no FFX file")]
        public void AFailingStepPutsTheLocalFilesBackAndStartsNothing(string failure)
        {
            ProgramRun.LayOut(_server, "GO");
            // In the "server stopped" case the server is never started; in the other case it runs
            // but the file is deleted first.
            if (failure == "no FFX file")
            {
                _server.Start();
                File.Delete(_run.PathOf("ZIrJ9r2tBNI="));
            }
            _run.Configure(_server);

            // Started from another working folder, the program still puts back its own files.
            _run.Start(Argument, Directory.CreateDirectory(_run.PathOf("elsewhere")).FullName);

            // The local copies have no trailing newline and the server copies do, so a restored
            // file cannot pass for an updated one.
            foreach (string name in ProgramRun.Files)
                Assert.Equal("old local copy of " + name, _run.Read(name));
            Assert.Null(_run.Read("ZY7um1ytW6E="));
            Assert.NotNull(_run.Read(ErrorFile));
            Assert.False(_run.MainProgramStarted(2));
        }
    }
}
