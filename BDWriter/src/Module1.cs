/*
 * Turns nonzero engine result codes into AuthorScriptException, maps menu-template buttons to
 * writer buttons, and fills the TypedValue and ProgressState layouts by raw byte offset.
 */
using System;

internal class Module1
{
	internal unsafe static void ThrowIfFailed(int result)
	{
		if (0 != result)
		{
			throw new melvimex.BDWriter.AuthorScriptException(result, null);
		}
	}

	internal unsafe static void ThrowIfFailed(int result, cs_object* errorInfo)
	{
		if (0 != result)
		{
			throw new melvimex.BDWriter.AuthorScriptException(result, errorInfo);
		}
	}

	internal static melvimex.BDWriter.Writer.Button ToWriterButton(melvimex.DiscCreator.MenuTemplate.Button menuButton)
	{
		return new melvimex.BDWriter.Writer.Button
		{
			Position = menuButton.Position,
			Overlay = menuButton.OverlayImage
		};
	}

	internal static melvimex.BDWriter.Writer.ChapterButton ToChapterButton(melvimex.DiscCreator.MenuTemplate.Button menuButton, int movieIndex)
	{
		return new melvimex.BDWriter.Writer.ChapterButton
		{
			button = ToWriterButton(menuButton),
			movieIndex = movieIndex
		};
	}

	internal unsafe static TypedValue* InitializeValue(TypedValue* value, double number)
	{
		*(int*)value = 1;
		*(double*)((byte*)value + 8) = number;
		return value;
	}

	/// <summary>
	/// Starts at stage 0 with no restarts and a last progress of 1.0, so the first call for a real
	/// stage goes through the stage-change branch.
	/// </summary>
	internal unsafe static ProgressState* InitializeProgressState(ProgressState* state)
	{
		*(int*)state = 0;
		*(int*)((byte*)state + 4) = 0;
		*(double*)((byte*)state + 8) = 1.0;
		return state;
	}

	/// <summary>
	/// Inside one stage, a drop in stageProgress counts as a restart. The stage's 1/stageCount
	/// share then fills as (1 - (2/3)^restarts) plus stageProgress*(2/3)^restarts/3, so with
	/// stageProgress in 0..1 a restart does not move the total back. Stages are 1-based. For
	/// example, stage 2 of 4 with one restart and stageProgress 0.6 gives 0.25 + 0.0833 + 0.0333 =
	/// 0.3667.
	/// </summary>
	internal unsafe static double ComputeOverallProgress(ProgressState* state, double stageProgress, uint stage, uint stageCount)
	{
		if (*(int*)state != (int)stage)
		{
			*(int*)state = (int)stage;
			*(int*)((byte*)state + 4) = 0;
		}
		else if (stageProgress < *(double*)((byte*)state + 8))
		{
			*(int*)((byte*)state + 4) = *(int*)((byte*)state + 4) + 1;
		}
		*(double*)((byte*)state + 8) = stageProgress;
		double restarts = (double)((uint)(*(int*)((byte*)state + 4)));
		double completedStages = (double)stage - 1.0;
		double count = (double)stageCount;
		double baseProgress = completedStages / count;
		double weight = Math.Pow(0.6666666666666666, restarts);
		double restartProgress = (1.0 - weight) / count;
		double currentProgress = stageProgress * weight / 3.0 / count;
		double result = baseProgress + restartProgress + currentProgress;
		return result;
	}
}
