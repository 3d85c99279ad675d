/*
 * Tests the named switches on the shared GlobalHelper.Default instance: a switch can be set only
 * while it is closed, and CanMainFormClose is false while the VUSB transmission switch is set.
 * Each test closes what it sets, because the instance persists across tests.
 */
using CyroTo.UI;
using Xunit;

namespace CyroTo.UI.Tests
{
    public class GlobalHelperTests
    {
        [Fact]
        public void A_named_switch_is_taken_once_until_it_is_closed()
        {
            var helper = GlobalHelper.Default;

            Assert.True(helper.SetSwitch("test_load"));
            Assert.False(helper.SetSwitch("test_load"));
            // CheckSwitch is true here while test_load is set and turns false once test_load is
            // closed.
            Assert.True(helper.CheckSwitch("test_other", "test_load"));

            Assert.True(helper.CloseSwitch("test_load"));
            Assert.False(helper.CloseSwitch("test_load"));
            Assert.False(helper.CheckSwitch("test_other", "test_load"));
            Assert.True(helper.SetSwitch("test_load"));
            helper.CloseSwitch("test_load");
        }

        [Fact]
        public void The_main_window_may_not_close_while_a_transmission_runs()
        {
            var helper = GlobalHelper.Default;

            Assert.True(helper.CanMainFormClose());
            helper.SetSwitch(GlobalConstant.VUSB_TRANS_SWITCH);
            Assert.False(helper.CanMainFormClose());
            helper.CloseSwitch(GlobalConstant.VUSB_TRANS_SWITCH);
            Assert.True(helper.CanMainFormClose());
        }
    }
}
