/*
 * Builds a WM_Group_API twice and checks that each round lists two modules, with serials 1001 and
 * 2001 in order. The explicit Dispose inside the using disposes each group twice.
 */
using MOL.WM;
using Xunit;

namespace MOL.Tests
{
    public class WM_Group_APITests
    {
        [Fact]
        public void Lists_the_configured_serials_and_again_after_a_group_is_disposed_twice()
        {
            for (int round = 0; round < 2; round++) {
                using (WM_Group_API group = new WM_Group_API()) {
                    Assert.Equal(2, group.number);
                    Assert.Equal(1001, group.get_sn(0));
                    Assert.Equal(2001, group.get_sn(1));
                    group.Dispose();
                }
            }
        }
    }
}
