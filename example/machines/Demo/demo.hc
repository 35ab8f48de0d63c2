namespace Demo
function Add(a, b)
  return a + b
end
function Increment(a)
  return Add(a, 1)
end
function Limit(a)
  return Min(a, 100)
end
