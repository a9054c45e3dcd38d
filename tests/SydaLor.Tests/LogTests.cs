/*
 * Checks that after Log.Init(dir), Info and Error lines land in a single file under dir/logs with
 * [INFO] and [ERROR] prefixes, and that the exception's type and message are written. A fresh temp
 * directory is used and deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SydaLor.Tests
{
    [Collection("Config")]
    public class LogTests
    {
        [Fact]
        public void After_Init_lines_land_in_a_dated_file_under_logs()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sydalor-log-" + Guid.NewGuid().ToString("N"));
            try
            {
                Log.Init(dir);
                Log.Info("测试日志行");
                Log.Error("出错了", new InvalidOperationException("boom"));

                // Single fails if more than one file appears under logs.
                var file = Directory.GetFiles(Path.Combine(dir, "logs")).Single();
                var text = File.ReadAllText(file);
                Assert.Contains("[INFO] 测试日志行", text);
                Assert.Contains("[ERROR] 出错了", text);
                Assert.Contains("System.InvalidOperationException: boom", text);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
