/*
 * Exercises ApLinkageManager end to end against a hub child process. Tests write hub commands and
 * assert on the events the manager raises and on the XML lines the hub logs. The three Received
 * fields collect ChangeLinkage, ChangeStatus and PushValue arguments; xUnit creates a new class
 * instance per test, so each test starts with empty queues. Create subscribes these fields to a
 * new manager. Link also starts linkage and takes the first ChangeLinkage event, so later Next
 * calls see only events from the test body. Tests that link end with StopLinkage, after which the
 * hub accepts the next application.
 */
using System.Collections.Generic;
using System.IO;
using BLuELinkageBase.Common;
using BLuELinkageBase.Main;
using Xunit;

namespace BLuELinkageBase.Tests
{
    /// <summary>
    /// ApLinkageManager とハブのスタンドインでの連携
    /// </summary>
    public class LinkageTests
    {
        /// <summary>
        /// A hub command that registers LN 1 with model SCALE-1, serial 5140, unique number 0001,
        /// kind WS and calibration 0. The expected dictionaries and value fields below repeat these
        /// fields.
        /// </summary>
        private const string DEVICE = "device 1 SCALE-1 5140 0001 WS 0";

        private readonly Received<bool> _Linkage = new Received<bool>();
        /// <summary>
        /// Each ChangeStatus result is a list with one dictionary per device, keyed Ln, Model,
        /// Serial, UniqueNo, Kind and Calibration.
        /// </summary>
        private readonly Received<List<Dictionary<string, string>>> _Status = new Received<List<Dictionary<string, string>>>();
        private readonly Received<List<ValueObjectEx>> _Values = new Received<List<ValueObjectEx>>();

        /// <summary>
        /// 3 つのイベントを受けるマネージャを作る
        /// </summary>
        private ApLinkageManager Create(Dictionary<string, object> paramDic = null)
        {
            // A null paramDic means default options. Other tests pass PipeReadTimeout and
            // LogConfigPath here.
            var manager = ApLinkageManager.Create(paramDic);
            manager.ChangeLinkage += _Linkage.Handler;
            manager.ChangeStatus += _Status.Handler;
            manager.PushValue += _Values.Handler;
            return manager;
        }

        /// <summary>
        /// 連携済みのマネージャを作る
        /// </summary>
        private ApLinkageManager Link(LinkageMode mode)
        {
            var manager = Create();
            Assert.Equal(ResultStatus.Success, manager.StartLinkage(mode, "A").Result);
            // A successful StartLinkage also raises ChangeLinkage with true. Taking it here keeps
            // it out of the test's own Next calls.
            Assert.True(_Linkage.Next().Result);
            return manager;
        }

        [Fact]
        public void StartLinkage_Push_LinksAndSendsStartRequest()
        {
            using (var hub = new Hub())
            {
                var manager = Create();

                // The ampersand in the name checks that it is XML-escaped in the start request, as
                // asserted below.
                var result = manager.StartLinkage(LinkageMode.Push, "A&B");

                Assert.Equal(ResultStatus.Success, result.Result);
                // LinkageNo is the hub's ap_no, which counts linkages since that hub process
                // started, so a fresh hub gives 1.
                Assert.Equal("1", manager.LinkageNo);
                Assert.True(_Linkage.Next().Result);
                var request = hub.WaitFor("start_linkage");
                // Push mode is sent as ap_type EXL. The hub treats any ap_type other than ACD as
                // push mode and sends values immediately.
                Assert.Contains("<ap_type>EXL</ap_type>", request);
                Assert.Contains("<ap_name>A&amp;B</ap_name>", request);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void ChangeStatus_CarriesTypedDevice()
        {
            using (var hub = new Hub())
            {
                var manager = Link(LinkageMode.Push);

                // While linked, the hub answers a device command with a change_status event that
                // lists every device it knows.
                hub.Send(DEVICE);

                // Assert.Single also checks that the list holds exactly one device.
                var device = Assert.Single(_Status.Next().Result);
                Assert.Equal(new Dictionary<string, string>
                {
                    { "Ln", "1" }, { "Model", "SCALE-1" }, { "Serial", "5140" },
                    { "UniqueNo", "0001" }, { "Kind", "WS" }, { "Calibration", "0" },
                }, device);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void PushValue_PushMode_CarriesReading()
        {
            using (var hub = new Hub())
            {
                var manager = Link(LinkageMode.Push);
                hub.Send(DEVICE);
                _Status.Next();

                // aux_unit and function become the value's own fields. temp, like any other
                // NAME=VALUE pair, goes to ExtraData, as the asserts below check.
                hub.Send("value 1 weight 12.5 kg aux_unit=lb function=gross temp=21.5");

                var e = _Values.Next();
                Assert.Null(e.ErrorCode);
                var value = Assert.Single(e.Result);
                Assert.Equal(new[] { "1", "SCALE-1", "5140", "0001", "weight", "12.5", "kg", "lb", "gross" },
                    new[] { value.Ln, value.Model, value.Serial, value.UniqueNo, value.Label, value.Value, value.Unit, value.AuxUnit, value.Function });
                // The hub stamps time from its own clock as yyyy/MM/dd HH:mm:ss. The timestamp is
                // therefore compared with the push_value line the hub logged, not with a fixed
                // value.
                Assert.Contains("<time>" + value.Timestamp + "</time>", hub.WaitFor("push_value"));
                Assert.Equal(new Dictionary<string, string> { { "temp", "21.5" } }, value.ExtraData);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void PushValue_Error_CarriesCodeWithoutValues()
        {
            using (var hub = new Hub())
            {
                var manager = Link(LinkageMode.Push);

                // The hub sends status 1 with an error element and no object. The manager reports
                // this as a null Result with ErrorCode set.
                hub.Send("error App:0x4001");

                var e = _Values.Next();
                Assert.Null(e.Result);
                Assert.Equal("App:0x4001", e.ErrorCode);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void RequestMode_ValuesFollowDataSetReady()
        {
            using (var hub = new Hub())
            {
                var manager = Link(LinkageMode.Request);
                // The hub holds each push_value until it has counted a data_set_ready, and it uses
                // up one per value or error sent. Waiting here ensures the first one has arrived.
                hub.WaitFor("data_set_ready");
                hub.Send(DEVICE);
                _Status.Next();

                // App:0x4009 以外のエラーの後は data_set_ready が続く
                hub.Send("error App:0x4001");
                Assert.Equal("App:0x4001", _Values.Next().ErrorCode);
                hub.WaitFor("data_set_ready", 2);

                // App:0x4009 の後は続かないので、次の値は RequestValue まで届かない
                hub.Send("error App:0x4009");
                Assert.Equal("App:0x4009", _Values.Next().ErrorCode);
                // No data_set_ready is outstanding, so the hub queues this value instead of
                // sending it. As a result, nothing arrives within the default 1000 ms, and the hub
                // still shows only two data_set_ready lines.
                hub.Send("value 1 weight 13.0 kg");
                _Values.None();
                Assert.Equal(2, hub.Lines("data_set_ready").Count);

                // Only a data_set_ready makes the hub release a queued value, so the arrival of
                // 13.0 shows that RequestValue sent one.
                Assert.Equal(ResultStatus.Success, manager.RequestValue().Result);
                Assert.Equal("13.0", Assert.Single(_Values.Next().Result).Value);

                // 未連携、押込モードでは要求できない
                manager.StopLinkage();
                Assert.Equal(ResultStatus.Failure, manager.RequestValue().Result);
                Assert.Equal(ResultStatus.Success, manager.StartLinkage(LinkageMode.Push, "A").Result);
                Assert.Equal(ResultStatus.Failure, manager.RequestValue().Result);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void StopLinkage_EndsLinkageAndLinksAgain()
        {
            using (var hub = new Hub())
            {
                var manager = Link(LinkageMode.Request);

                var result = manager.StopLinkage();

                Assert.Equal(ResultStatus.Success, result.Result);
                // After stopping, LinkageNo is empty and LinkageMode is back to Push, even though
                // Request was used to link.
                Assert.Equal(string.Empty, manager.LinkageNo);
                Assert.Equal(LinkageMode.Push, manager.LinkageMode);
                Assert.False(_Linkage.Next().Result);
                // The stop request has no content, so its element is serialized as a self-closing
                // tag.
                hub.WaitFor("<request type=\"stop_linkage\" />");

                // 同じマネージャで再連携しても、各イベントは 1 度だけ届く
                Assert.Equal(ResultStatus.Success, manager.StartLinkage(LinkageMode.Push, "A").Result);
                // The hub's counter keeps running across linkages, so the second linkage gets
                // ap_no 2.
                Assert.Equal("2", manager.LinkageNo);
                Assert.True(_Linkage.Next().Result);
                hub.Send(DEVICE);
                hub.Send("value 1 weight 12.5 kg");
                _Status.Next();
                _Values.Next();
                // The quiet windows catch a second delivery of the same event. The 0 ms check for
                // ChangeLinkage looks only at what is already queued.
                _Status.None(500);
                _Values.None(500);
                _Linkage.None(0);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void RequestValue_AfterHubQuits_EndsLinkage()
        {
            using (var hub = new Hub())
            {
                var manager = Link(LinkageMode.Request);
                hub.WaitFor("data_set_ready");
                // The hub process exits here, so the linkage has nowhere to send. The test expects
                // RequestValue to end the linkage: ChangeLinkage false and an empty LinkageNo.
                hub.Quit();

                manager.RequestValue();

                Assert.False(_Linkage.Next().Result);
                Assert.Equal(string.Empty, manager.LinkageNo);
            }
        }

        [Fact]
        public void StartLinkage_RejectsBadArguments()
        {
            // No hub runs here, yet both calls expect App:0x7003 rather than App:0x7001, the
            // no-hub code below. So argument errors are reported before the hub is looked for.
            var manager = ApLinkageManager.Create(null);

            var noName = manager.StartLinkage(LinkageMode.Push, "");
            var badArg = manager.StartLinkage(LinkageMode.Push, "A", "12_34");

            Assert.Equal(ResultStatus.Failure, noName.Result);
            Assert.Equal("App:0x7003", noName.ErrorCode);
            Assert.Equal(ResultStatus.Failure, badArg.Result);
            Assert.Equal("App:0x7003", badArg.ErrorCode);
        }

        [Fact]
        public void StartLinkage_FailsWithoutHubOrWhenHubIsBusy()
        {
            // This runs before any Hub is started, and tests run one at a time, so no hub process
            // exists.
            var noHub = ApLinkageManager.Create(null).StartLinkage(LinkageMode.Push, "A");
            Assert.Equal(ResultStatus.Failure, noHub.Result);
            Assert.Equal("App:0x7001", noHub.ErrorCode);

            using (new Hub())
            {
                var manager = Link(LinkageMode.Push);

                // The hub's linkage thread serves one application at a time and does not pick up
                // this second start request. With a 1000 ms read timeout, the second manager fails
                // with App:0x7002.
                var busy = ApLinkageManager.Create(new Dictionary<string, object> { { "PipeReadTimeout", 1000 } }).StartLinkage(LinkageMode.Push, "B");

                Assert.Equal(ResultStatus.Failure, busy.Result);
                Assert.Equal("App:0x7002", busy.ErrorCode);
                manager.StopLinkage();
            }
        }

        [Fact]
        public void Options_NoTimeoutAndLogConfigPath()
        {
            using (new Hub())
            {
                // A PipeReadTimeout of 0 must still let linking succeed, with LinkageNo 1 from a
                // fresh hub.
                var manager = Create(new Dictionary<string, object> { { "PipeReadTimeout", 0 } });
                Assert.Equal(ResultStatus.Success, manager.StartLinkage(LinkageMode.Push, "A").Result);
                Assert.Equal("1", manager.LinkageNo);
                manager.StopLinkage();
            }

            var log = Path.GetTempFileName();
            var config = Path.GetTempFileName();
            // The config routes every level to a file appender that writes only the message and a
            // newline into the temporary file log.
            File.WriteAllText(config, "<log4net><appender name=\"file\" type=\"log4net.Appender.FileAppender\"><file value=\"" + log + "\" />"
                + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%message%newline\" /></layout></appender>"
                + "<root><level value=\"ALL\" /><appender-ref ref=\"file\" /></root></log4net>");

            // An empty name fails without contacting a hub. The test only needs this call's
            // App:0x7003 to be written through the given config.
            ApLinkageManager.Create(new Dictionary<string, object> { { "LogConfigPath", config } }).StartLinkage(LinkageMode.Push, "");

            // FileShare.ReadWrite allows reading while the appender may still hold the file open
            // for writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("App:0x7003", reader.ReadToEnd());
            }
        }
    }
}
