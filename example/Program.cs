/*
 * Loads a ballot template, preprocesses the scanned front and back images with Tesseract,
 * interprets the preprocessed ballot with the digit, character and checkbox models, and prints
 * each part of the result. It then checks the output against the same template and prints any
 * issues found.
 */
using System;
using System.IO;
using BallotTemplates;
using CognitiveToolkit;
using CognitiveToolkit.OpenCvSharp;
using InterpreterLibrary.Interpreters;
using InterpreterLibrary.Models;
using InterpreterLibrary.Processing;
using Tesseract;

// With fewer than seven arguments it prints the usage line and exits with code 1; a finished run
// exits with 0.
if (args.Length < 7)
{
    Console.WriteLine("usage: Example <template.xml> <front image> <back image> <tessdata folder> <character model> <checkbox model> <digit model>");
    return 1;
}

var template = BallotTemplate.Load(args[0]);
// One engine serves both the preprocessor and the interpreter, so it has to stay open through
// Interpret; using var disposes it when the program ends.
using var ocr = new TesseractEngine(args[3], "eng", EngineMode.Default);
using var preprocessor = new BallotPreprocessor(File.ReadAllBytes(args[1]), File.ReadAllBytes(args[2]), ocr,
    new BallotPreprocessorOptions(), template);
// Arguments 4, 5 and 6 are the character, checkbox and digit models, in the order the usage line
// gives them.
var paper = new ScannedBallotPaper(preprocessor.Output, ocr, new NumberInterpreter(args[6]),
    new WriteInInterpreter(new SingleModelCharacterClassifier(args[4])), new CheckboxClassifier(args[5])).Interpret();
var output = paper.Output;

Console.WriteLine($"Type: {output.Type} (confidence {output.TypeConfidence:0.00})");
Console.WriteLine($"Stamp fill: {string.Join(", ", output.StampFillPercentages)}");
Console.WriteLine($"Strikeouts: {string.Join(", ", output.Strikeouts)}");
Console.WriteLine($"Renumberings: {string.Join(", ", output.Renumberings)}");
Console.WriteLine($"Person votes: {string.Join(", ", output.PersonVotes)}");
Console.WriteLine($"List selections: {string.Join(", ", output.ListSelections)}");
foreach (var writeIn in output.WriteIns)
{
    Console.WriteLine($"Write-in {writeIn.FieldIndex} ({writeIn.Side}): {writeIn.Name}");
}
// The ?. operators print an empty value where no id, number or affiliation name was read.
Console.WriteLine($"Ballot id: {output.BallotId?.InterpretedText}, ballot number: {output.BallotNo?.InterpretedText}");
Console.WriteLine($"Unlisted affiliation: {output.UnlistedAffiliationName?.InterpretedText}");
foreach (var header in output.BallotHeaders)
{
    Console.WriteLine($"Header {header.TemplateFieldId}: {header.AffiliationName} / {header.ContestName}");
}
Console.WriteLine($"Blank fill: {output.BlankFillPercentage}, dirt lines: {output.HasDirtLines}");

// Validation runs against the same template that was used to preprocess the images.
var validation = new BallotOutputValidator(output, template).ValidationResult;
Console.WriteLine($"Valid: {validation.IsValid}");
foreach (var issue in validation.Issues)
{
    Console.WriteLine($"  {issue.Type}: {issue.Description}");
}
return 0;
