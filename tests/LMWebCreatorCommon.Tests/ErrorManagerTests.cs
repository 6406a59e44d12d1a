/*
 * Swaps the static ErrorAction for a recorder and checks that ShowError passes on the very same
 * exception object.
 */
using System;
using LMWebCreatorCommon;
using Xunit;

public class ErrorManagerTests
{
    [Fact]
    public void ShowError_hands_the_exception_to_ErrorAction()
    {
        var defaultAction = ErrorManager.ErrorAction;
        Exception shown = null;
        ErrorManager.ErrorAction = ex => shown = ex;
        try
        {
            var error = new InvalidOperationException("boom");
            ErrorManager.ShowError(error);
            Assert.Same(error, shown);
        }
        finally
        {
            // ErrorAction is static, so the default is put back even when the assertion fails.
            ErrorManager.ErrorAction = defaultAction;
        }
    }
}
