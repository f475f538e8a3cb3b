/*
 * Checks Assignment's China-time date and its seven-day Recent window, including an Assignment
 * with no StartsAt.
 */
using System;
using Xunit;

public class AssignmentTests {
 [Fact]
 public void AssignedDateIsInChinaTime() {
  // 20:00 UTC on the 14th is 04:00 on the 15th at UTC+8, so the date rolls over.
  Assert.Equal("2026-12-15", new Assignment { StartsAt = new DateTimeOffset(2026, 12, 14, 20, 0, 0, TimeSpan.Zero) }.AssignedDate);
  Assert.Equal("", new Assignment().AssignedDate);
 }

 [Fact]
 public void RecentCoversTheLastSevenDaysInclusive() {
  var now = new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
  Assert.True(new Assignment { StartsAt = now.AddDays(-7) }.Recent(now));
  Assert.True(new Assignment { StartsAt = now }.Recent(now));
  Assert.False(new Assignment { StartsAt = now.AddDays(-7).AddSeconds(-1) }.Recent(now));
  Assert.False(new Assignment { StartsAt = now.AddSeconds(1) }.Recent(now));
  Assert.False(new Assignment().Recent(now));
 }
}
