namespace EnglishSquares
{
}
