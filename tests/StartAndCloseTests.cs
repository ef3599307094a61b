/*
 * Starts the program fresh, clicks "Fenster schliessen", then checks the window title and that no
 * other form appeared.
 */
using System;
using Xunit;

namespace ConfigDOTNETforCARCASION.Tests
{
	public class StartAndCloseTests
	{
		[Fact]
		public void StartShowsTheWindowAndCloseButtonEndsTheProgram()
		{
			AppDomain domain = ProgramRun.FreshStart();
			ProgramRun.Click(domain, "Fenster schliessen");

			Assert.Equal("Rechtevergabe app.portal.example", domain.GetData("title"));
			Assert.Null(domain.GetData("message"));
			AppDomain.Unload(domain);
		}
	}
}
