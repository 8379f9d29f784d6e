/*
 * Drives Touch.Update with contact ids and events and checks which slot actions it returns.
 */
using System.Linq;
using BrilaLix.renviNo.Frontend;
using Xunit;

public class TouchTests
{
    [Fact]
    public void ContactsGetFreeSlotsMovesAreReportedOnceAndStrayOrExtraContactsAreDropped()
    {
        Touch touch = new Touch();
        Touch.Action down = touch.Update(7, 10, 20, Touch.Event.Down).Single();
        Assert.Equal(new object[] { 0, true, 10u, 20u }, new object[] { down.slot, down.down, down.x, down.y });
        Assert.Equal(1, touch.Update(8, 1, 1, Touch.Event.Down).Single().slot);

        Assert.Equal(11u, touch.Update(7, 11, 20, Touch.Event.Move).Single().x);
        Assert.Empty(touch.Update(7, 11, 20, Touch.Event.Move));

        Assert.False(touch.Update(7, 11, 20, Touch.Event.Up).Single().down);
        Assert.Empty(touch.Update(7, 11, 20, Touch.Event.Up));
        // Contact 7 is up, so its slot 0 is free again for contact 9.
        Assert.Equal(0, touch.Update(9, 0, 0, Touch.Event.Down).Single().slot);

        // With contacts 8 and 9 still down, fourteen more each get a slot, bringing the total to
        // 16; a further contact gets nothing.
        for (int id = 10; id < 24; id++)
            Assert.Single(touch.Update(id, 0, 0, Touch.Event.Down));
        Assert.Empty(touch.Update(99, 0, 0, Touch.Event.Down));
    }
}
